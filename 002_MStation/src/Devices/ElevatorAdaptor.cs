using System.Net.Sockets;
using MShared.Common;

namespace MStation.Devices
{
    /// <summary>
    /// Elevator driven with Pelco-D frames over UDP; the elevator's no is the frame's address.
    /// </summary>
    public class ElevatorAdaptor
    {
        private readonly UdpClient udp = new();
        private readonly string ip;
        private readonly int port;
        private readonly int no;

        public int ID { get; }

        public ElevatorAdaptor(int id, string ip, int port, int no)
        {
            ID = id;
            this.ip = ip;
            this.port = port;
            this.no = no;
        }

        public Task<bool> Ascend() => Send(0x08, 0x3F);

        public Task<bool> Descend() => Send(0x10, 0x3F);

        public Task<bool> Stop() => Send(0x00, 0x00);

        /// <summary>
        /// FF, address, cmd1 00, cmd2, pan speed 00, tilt speed, and the sum of bytes 2 to 6 mod 256.
        /// </summary>
        private async Task<bool> Send(byte cmd2, byte tiltSpeed)
        {
            var frame = new byte[] { 0xFF, (byte)no, 0x00, cmd2, 0x00, tiltSpeed, 0 };
            frame[6] = (byte)(frame[1] + frame[2] + frame[3] + frame[4] + frame[5]);
            try
            {
                return await udp.SendAsync(frame, frame.Length, ip, port) == frame.Length;
            }
            catch (Exception ex)
            {
                Logger.Error(this, ex);
                return false;
            }
        }
    }
}
