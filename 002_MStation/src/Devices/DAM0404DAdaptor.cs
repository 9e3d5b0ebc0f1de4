using MShared.Common;

namespace MStation.Devices
{
    /// <summary>
    /// Four-relay network board switched with Modbus-RTU frames over UDP; its relay states are
    /// polled once a second.
    /// </summary>
    public class DAM0404DAdaptor
    {
        // read coils 0 to 3 at address FE
        private static readonly string POLL = WithCRC("FE0100000004");

        private readonly NetListener listener;
        private System.Threading.Timer? poll;

        public int id { get; }

        /// <summary>
        /// Relay states of the last read-coils reply, path 0 first: K for on, G for off.
        /// </summary>
        public string? ReceivedData { get; private set; }

        public DAM0404DAdaptor(int id, string ip, int port)
        {
            this.id = id;
            listener = new NetListener(false, ip, port, "0.0.0.0", 0, Receive);
        }

        public void Start()
        {
            listener.Start();
            poll ??= new System.Threading.Timer(async _ => await Send(POLL), null, 0, 1000);
        }

        public void Stop()
        {
            poll?.Dispose();
            poll = null;
            listener.Stop();
        }

        public Task<bool> Send(string hex) => listener.Send(hex);

        private bool Receive(Cache cache)
        {
            var b = cache.Buffer;
            var found = false;
            // reply to read coils: FE 01 01 states CRC16
            for (int i = 0; i + 6 <= cache.Used; i++)
            {
                if (b[i] == 0xFE && b[i + 1] == 0x01 && b[i + 2] == 0x01 && HexHelper.CRC16(b, i, i + 4) == (b[i + 4] << 8 | b[i + 5]))
                {
                    var states = b[i + 3];
                    ReceivedData = string.Concat(Enumerable.Range(0, 4).Select(p => (states >> p & 1) == 1 ? 'K' : 'G'));
                    found = true;
                }
            }
            cache.Clear();
            return found;
        }

        private static string WithCRC(string hex)
        {
            var bytes = HexHelper.Hex2Bytes(hex);
            return hex + HexHelper.CRC16(bytes, 0, bytes.Length).ToString("X4");
        }
    }
}
