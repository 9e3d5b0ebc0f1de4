using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using MShared.Common;
using System.Threading;

namespace MStation.Devices
{
    internal class RS485JDRKSensorAdaptor
    {
        #region fields & properties

        private readonly int id;
        private readonly NetListener? listener;
        private readonly RS485JDRKSensorDataReceiver receiver;
        private System.Threading.Timer? heart;

        private readonly Queue<SensorEx> sensors = new();

        public int ID { get => id; }
        public ThreadState? ThreadState { get => listener?.ThreadState; }

        public SensorReading ReceivedData => receiver.ReceivedData;

        #endregion

        public RS485JDRKSensorAdaptor(int id, string ip, int port, Setting setting, List<Sensor> sensors)
        {
            // init sensors
            {
                this.id = id;
                int time = Environment.TickCount;
                // Every sensor starts with the construction time as its last send time, so its
                // first query waits one full interval.
                sensors.ForEach(s => this.sensors.Enqueue(new SensorEx(s, GetQueryHexFull(s), time)));
            }

            // init receiver
            receiver = new RS485JDRKSensorDataReceiver(id, sensors);

            // init detection of clientOrServer
            bool clientOrServer = setting.mode.ToLower().Contains("client");

            // create instance of listener
            listener = clientOrServer
                ? new NetListener(clientOrServer, setting.ip, setting.ports[0], ip, port, receiver.Receive)
                : new NetListener(clientOrServer, ip, port, setting.ip, setting.ports[0], receiver.Receive)
                ;
        }

        #region udp functions

        public async Task<bool> Send(string hex) => await listener.Send(hex);

        public async Task<bool> Send(string addr, string hex) => await listener.Send(addr, hex);

        #endregion

        #region heartbeat for query sensors

        public void Start()
        {
            listener.Start();
            // Fires first after 1 s, then every 100 ms. The ??= keeps a repeated Start from
            // creating a second timer.
            heart ??= new System.Threading.Timer(Pulse, null, 1000, 100);

        }

        public void Stop()
        {
            // Stops the pulses, and waits for a running one and its sends, before the listener,
            // so no query is sent to a stopped listener.
            using var done = new ManualResetEvent(false);
            if (heart?.Dispose(done) == true) done.WaitOne();
            heart = null;
            listener.Stop();
        }

        private void Pulse(object? state) => Pulse();

        private int counter = 0;
        private void Pulse()
        {
            // A pulse that finds the previous one still sending is skipped, so pulses never
            // overlap and a sensor is not queried again before its send returns.
            if (listener != null && Monitor.TryEnter(sensors)) {
                try {
                    int now = Environment.TickCount;
                    // Sends one sensor after another, so the queries keep their spacing on the bus.
                    sensors.ToList().ForEach(s => TrySendOneSensor(s, now).Wait());
                    ScatterQueue();
                }
                catch (Exception e) { Logger.Error(this, e); }
                finally { Monitor.Exit(sensors); }
            }
            // Logs once per 1024 pulses: counter values 1023, 2047, and so on.
            if ((counter++ & 0x3FF) == 0x3FF) Logger.Info(this, $"Pulse(), counter={counter}.");
        }

        private async Task TrySendOneSensor(SensorEx sensor, int now)
        {
            if (now - sensor.sentTime > sensor.sensor.interval && !string.IsNullOrEmpty(sensor.hex)) {
                bool send = await listener!.Send(sensor.hex);
                if (send) {
                    // Only a successful send resets the clock, so a failed send is retried on the
                    // next pulse.
                    sensor.sentTime = now;
                }
                // Spaces consecutive queries 100 ms apart on the shared bus.
                Thread.Sleep(100);    // This line MUST be set, or listener will be trobled
            }
        }

        /// <summary>
        /// Rotates the queue by 0 to 7 places and reverses it when the rotation is odd. This varies
        /// which sensor is queried first on each pulse.
        /// </summary>
        private void ScatterQueue()
        {
            int scatter = new Random().Next(8);
            for (int i = 0; i < scatter; i++) { sensors.Enqueue(sensors.Dequeue()); }
            if ((scatter & 1) == 1) {
                List<SensorEx> reversed = sensors.Reverse().ToList();
                sensors.Clear();
                reversed.ForEach(s => sensors.Enqueue(s));
            }
        }


        /// <summary>
        /// Get whole hex
        /// </summary>
        /// <param name="sensor">sensor to query</param>
        /// <returns>hex of address + crc16</returns>
        private string GetQueryHexFull(Sensor sensor)
        {
            string short_hex = GetQueryHexShort(sensor.type_code, Convert.ToByte(sensor.address));
            string crc16 = GetCRC16(short_hex);
            // An unknown type code gives an empty hex, and TrySendOneSensor treats that as nothing
            // to send.
            return short_hex != "" ? short_hex + crc16 : "";
        }

        /// <summary>
        /// Get hex string for query from given sensor type and address
        /// </summary>
        /// <param name="typeCode">type code of the sensor</param>
        /// <param name="address">address of the sensor</param>
        /// <returns>None CRCated hex string</returns>
        private string GetQueryHexShort(string typeCode, byte address)
        {
            return typeCode switch {
                string s when s.StartsWith("WS") => HexHelper.ToHex((Int16)address)+ "0300000002",
                string s when s.StartsWith("CO2") =>HexHelper.ToHex((Int16)address)+ "0300020001",
                string s when s.StartsWith("CO") => HexHelper.ToHex((Int16)address)+ "0300020001",
                string s when s.StartsWith("ZS") => HexHelper.ToHex((Int16)address)+ "0300000001",
                string s when s.StartsWith("PM") => HexHelper.ToHex((Int16)address)+ "0300000002",
                string s when s.StartsWith("SJ") => HexHelper.ToHex((Int16)address)+ "0300020001",
                string s when s.StartsWith("TVOC") => HexHelper.ToHex((Int16)address)+ "0300000001",
                _ => "",
            };
        }

        /// <summary>
        /// Appends the checksum of the hex bytes as hex text to complete the frame.
        /// </summary>
        private string GetCRC16(string hex)
        {
            byte[] query_code = HexHelper.Hex2Bytes(hex);
            int crc = HexHelper.CRC16(query_code, 0, query_code.Length);
            return HexHelper.ToHex(crc);
        }
        #endregion

        // Reference to the sensor, its query hex and the last time it was sent
        class SensorEx
        {
            internal Sensor sensor { get; init; }
            internal string hex { get; init; }
            internal int sentTime { get; set; }
            internal SensorEx(Sensor sensor, string hex, int sentTime) {
                this.sensor = sensor;
                this.hex = hex;
                this.sentTime = sentTime;
            }
        }

        // this struct for communication
        public record struct Setting(string mode, string ip, int[] ports);
    }
}
