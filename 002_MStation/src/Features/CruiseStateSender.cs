/*
 * Sends short text messages over TCP to a fixed address, each framed as a 4-byte header constant,
 * a 2-byte length, the UTF-8 bytes and a CRC16, with each field reversed into big-endian order on
 * a little-endian host. The connection is made lazily on each Send and replaced whenever the
 * socket is no longer connected.
 */
using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Text;
using MShared.Common;

namespace MStation.Features
{
    public class CruiseStateSender
    {
        private const int HEADER = 2132812292;
        private Socket? socket;
        private readonly int port;
        private readonly string ip = "";

        public CruiseStateSender(string ip, int port)
        {
            this.ip = ip;
            this.port = port;
            // With an ip shorter than 7 characters, the shortest dotted IPv4 form, or a
            // non-positive port, the socket stays null and every Send returns false.
            socket = ip.Length >= 7 && port > 0 ? new(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) : null;
        }

        public async Task<bool> Send(string msg)
        {
            // Checks run left to right, so a message of 255 or more characters never opens a
            // connection; under 255 UTF-16 characters encode to at most 762 bytes, which the
            // 0x03FF length mask leaves intact.
            return msg.Length < 255 && await EnsureConnection() && Send(Packup(msg));
        }

        public void Close()
        {
            socket?.Close();
        }

        private async Task<bool> EnsureConnection()
        {
            try
            {
                // A socket that was connected once cannot connect again, so each connect takes a new
                // one.
                if (socket?.Connected == false)
                {
                    socket.Close();
                    socket = new(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    await socket.ConnectAsync(ip, port);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(this, ex);
            }
            return socket?.Connected ?? false;
        }

        private static byte[] Packup(string msg)
        {
            var bytes = Encoding.UTF8.GetBytes(msg);

            var B = BitConverter.GetBytes(HEADER);
            Array.Reverse(B);

            // The length counts only the UTF-8 payload: "hi" gives 00 02.
            var L = BitConverter.GetBytes(Convert.ToUInt16(bytes.Length & 0x03FF));
            Array.Reverse(L);

            var C = BitConverter.GetBytes(HexHelper.CRC16(bytes, 0, bytes.Length));
            Array.Reverse(C);

            var arr = new byte[B.Length + L.Length + bytes.Length + C.Length];
            Array.Copy(B, 0, arr, 0, B.Length);
            Array.Copy(L, 0, arr, B.Length, L.Length);
            Array.Copy(bytes, 0, arr, B.Length + L.Length, bytes.Length);
            Array.Copy(C, 0, arr, B.Length + L.Length + bytes.Length, C.Length);

            return arr;
        }

        private bool Send(byte[] bytes)
        {
            try
            {
                var sent = socket?.Send(bytes, bytes.Length, SocketFlags.None) ?? 0;
                Logger.Info(this, $"Sent {sent}");
                // Any positive byte count counts as success, even if fewer bytes went out than the
                // frame holds.
                return sent > 0;
            }
            catch(Exception ex)
            {
                Logger.Error (this, ex);
                return false;
            }
        }
    }
}
