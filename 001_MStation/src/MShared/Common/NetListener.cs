using System.Net;
using System.Net.Sockets;

namespace MShared.Common
{
    /// <summary>
    /// UDP endpoint: when listen is true it binds the server pair and talks to the client pair,
    /// otherwise it binds the client pair and talks to the server pair. Each datagram is appended
    /// to its own Cache, which is handed to receive.
    /// </summary>
    public class NetListener
    {
        private readonly IPEndPoint local;
        private readonly IPEndPoint remote;
        private readonly Func<Cache, bool> receive;
        private Cache cache = new(4096);
        private UdpClient? udp;
        private Thread? thread;

        public ThreadState? ThreadState { get => thread?.ThreadState; }

        public NetListener(bool listen, string serverIp, int serverPort, string clientIp, int clientPort, Func<Cache, bool> receive)
        {
            var server = new IPEndPoint(IPAddress.Parse(serverIp), serverPort);
            var client = new IPEndPoint(IPAddress.Parse(clientIp), clientPort);
            local = listen ? server : client;
            remote = listen ? client : server;
            this.receive = receive;
        }

        public void Start()
        {
            udp = new UdpClient(local);
            thread = new Thread(Receive) { IsBackground = true };
            thread.Start();
        }

        public void Stop()
        {
            udp?.Close();
            udp = null;
            thread?.Join(1000);
        }

        public Task<bool> Send(string hex) => Send(remote, hex);

        /// <summary>
        /// addr is "ip:port".
        /// </summary>
        public Task<bool> Send(string addr, string hex) => Send(IPEndPoint.Parse(addr), hex);

        private async Task<bool> Send(IPEndPoint to, string hex)
        {
            try
            {
                var bytes = HexHelper.Hex2Bytes(hex);
                var client = udp;
                // sent on the pool, so a caller that sleeps after its send never holds up the next
                return client != null && await Task.Run(() => client.Send(bytes, bytes.Length, to)) == bytes.Length;
            }
            catch (Exception ex)
            {
                Logger.Error(this, ex);
                return false;
            }
        }

        private void Receive()
        {
            var client = udp;
            var from = new IPEndPoint(IPAddress.Any, 0);
            while (client != null && client == udp)
            {
                try
                {
                    var data = client.Receive(ref from);
                    if (data.Length == 0) continue;
                    if (cache.Full) cache.Clear();
                    cache += data;
                    receive(cache);
                }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset)
                {
                    // an ICMP port unreachable from the other side; keep listening
                }
                catch (Exception ex)
                {
                    if (client == udp) Logger.Error(this, ex);
                    break;
                }
            }
        }
    }
}
