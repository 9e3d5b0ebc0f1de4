/*
 * Turns reply frames from a shared receive buffer into one structured reading. Receive scans the
 * buffer for frames that start with a configured sensor's address, carry function code 3 and end
 * in a matching CRC16. It stores each frame's decoded values as a JSON fragment, with the arrival
 * time, on the sensor with that address, then erases the frames from the buffer. ReceivedData
 * joins every sensor's latest fragment and time into one JSON text and deserializes it into the
 * cached reading. The cache therefore keeps each sensor's last received value until a newer frame
 * replaces it.
 */
using MShared.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace MStation.Devices
{
    internal class RS485JDRKSensorDataReceiver
    {
        #region fields & properties

        private readonly SensorReading cache;
        private List<SensorData> sensors = new();
        public SensorReading ReceivedData
        {
            // The reading is rebuilt on every get; when deserialization yields null, the cache
            // keeps its previous values, times and error text.
            get
            {
                // Scan into stucture from json of all sensors values
                var values = JsonSerializer.Deserialize<SensorReading>(GetAllSensorData());
                // Only when the reading is complete then update the cache
                if (values != null) {
                    cache.values = values.values;
                    cache.times = values.times;
                    cache.err = "";
                }
                return cache;
            }
        }

        // this structure of internal use only
        public record struct Package(int pos, int size, byte[] data);

        #endregion
        public RS485JDRKSensorDataReceiver(int id, List<Sensor> sensors)
        {
            // construct local sensor data for cache of data received 
            sensors.ForEach(s => this.sensors.Add(new SensorData(s)));
            // create new instance of sensor readings for cache of hold structured data
            cache = new SensorReading(id);
        }

        private int counter = 0;
        /// <summary>
        /// With no frame found nothing is erased, so a partly received frame stays in the buffer
        /// and can be completed by later calls.
        /// </summary>
        public bool Receive(Cache cache)
        {
            counter++;
            List<Package> package_list = FindAllDataPackages(cache);
            if (package_list.Count > 0) {
                UpdateSensorData(package_list);
                // The mask logs only when bits 0-3 and 7 are all set, for example at counter 143
                // (0x8F).
                if ((counter & 0x8F) == 0x8F) Logger.Info(this, $"Consumed={counter}, current_pcakages.count={package_list.Count}.");
                // Frame positions were found on the unmodified buffer, so erasing comes only after
                // every frame has been located and copied.
                EraseAllPackages(cache, package_list);
            }
            return package_list.Count > 0;
        }

        private void UpdateSensorData(List<Package> packages)
        {
            // update cached data with given data packages
            foreach (Package pkg in packages) {
                // Byte 0 of a frame is the sensor address; a frame whose address matches no sensor
                // is ignored.
                int addr = pkg.data[0];
                int index = sensors.FindIndex(s => s.sensor.address == addr);
                if (index >= 0) {
                    UpdateSensorData(sensors[index], pkg, DateTime.Now);
                }
            }

        }

        private void UpdateSensorData(SensorData sd, Package pkg, DateTime now)
        {
            // The text is overwritten even when decoding fails, so a frame with an unexpected byte
            // count clears the previous value to "".
            sd.text = GetPackageText(pkg.data);
            sd.receivedTime = now;
        }

        private string GetPackageText(byte[] pkg)
        {
            var sensor = sensors.FirstOrDefault(s => s.sensor.address == pkg[0]);
            var type_code = sensor?.sensor.type_code ?? "";
            // "CO2" is tested before "CO" because "CO2" also starts with "CO". The SJ case maps
            // raw 1 to 0, raw 2 to 1 and anything else to -1.
            return type_code switch {
                string s when s.StartsWith("WS") => GetPackageValue(ref pkg, out Int16 value, out Int16 temp) ? $"\"humidity\": {FormatTenths(value)}, \"temperature\": {FormatTenths(temp)}" : "",
                string s when s.StartsWith("CO2") => GetPackageValue(ref pkg, out Int16 value) ? $"\"co2\": {value}" : "",
                string s when s.StartsWith("CO") => GetPackageValue(ref pkg, out Int16 value) ? $"\"co\": {value}" : "",
                string s when s.StartsWith("ZS") => GetPackageValue(ref pkg, out Int16 value) ? $"\"noise\": {FormatTenths(value)}" : "",
                string s when s.StartsWith("PM") => GetPackageValue(ref pkg, out Int16 pm25, out Int16 pm10) ? $"\"pm25\": {pm25}, \"pm10\": {pm10}" : "",
                string s when s.StartsWith("SJ") => GetPackageValue(ref pkg, out Int16 value) ? $"\"waterlog\": {value switch { 1 => 0, 2 => 1, _ => -1 }}" : "",
                string s when s.StartsWith("TVOC") => GetPackageValue(ref pkg, out Int16 value) ? $"\"tvoc\": {value}" : "",
                _ => "",
            };
        }

        /// <summary>
        /// A raw value in tenths gets one decimal place, for example 253 gives "25.3".
        /// </summary>
        internal static string FormatTenths(Int16 n) => (1.0 * n / 10).ToString("N1");

        #region raw values without decimal point

        // Get one Int16 value from data pkg
        private bool GetPackageValue(ref byte[] pkg, out Int16 value)
        {
            value = 0;
            // Byte 2 is the data byte count and must be exactly 2; the value is big-endian in
            // bytes 3-4, so 0x01 0x2C gives 300 and 0xFF 0x9C gives -100.
            if (pkg.Length < 5 || pkg[2] != 2) return false;
            value = unchecked((Int16)(pkg[3] << 8 | pkg[4]));
            return true;
        }

        // Get two Int16 values from data pkg
        private bool GetPackageValue(ref byte[] pkg, out Int16 first, out Int16 second)
        {
            first = 0;
            second = 0;
            // Two big-endian registers need a byte count of exactly 4 in bytes 3-6.
            if (pkg.Length < 7 || pkg[2] != 4) return false;
            first = unchecked((Int16)(pkg[3] << 8 | pkg[4]));
            second = unchecked((Int16)(pkg[5] << 8 | pkg[6]));
            return true;
        }
        private bool GetPackageValue(ref byte[] pkg, out Int16 v0, out Int16 v1, out Int16 v2)
        {
            v0 = 0;
            v1 = 0;
            v2 = 0;
            if (pkg.Length < 9 || pkg[2] != 4) return false;
            v0 = unchecked((Int16)(pkg[3] << 8 | pkg[4]));
            v1 = unchecked((Int16)(pkg[5] << 8 | pkg[6]));
            v2 = unchecked((Int16)(pkg[7] << 8 | pkg[8]));
            return true;
        }
        #endregion

        /// <summary>
        /// Builds the values as one JSON object from the text fragments, skipping empty ones, and
        /// the times as type=timestamp pairs joined with "&amp;". A sensor that has never replied
        /// shows DateTime.MinValue.
        /// </summary>
        private string GetAllSensorData()
        {
            // get values;
            string? values = "";
            string? times = "";
            foreach (var item in sensors) {
                // A comma goes in only between non-empty fragments, so sensors without a decoded
                // value leave no gap.
                values += (values == "" || string.IsNullOrEmpty(item.text) ? "" : ",") + item.text;
                // Times are formatted to milliseconds, one type_code=time pair per sensor.
                times += (times == "" ? "" : "&") + item.sensor.type_code + "=" + item.receivedTime.ToString("yyyy-MM-dd HH:mm:ss.fff");
            }
            values = "{" + values + "}";
            return $"{{ \"values\": {values}, \"times\": \"{times}\" }}";
        }

        protected void EraseAllPackages(Cache cache, List<Package> list)
        {
            // Removal runs from the last frame to the first, so any shift caused by a removal
            // lands only on positions already handled.
            list.Reverse();
            list.ForEach(p => cache -= (p.pos, p.size));
        }

        private List<Package> FindAllDataPackages(Cache cache)
        {
            int pos = 0;
            List<Package> list = new();

            // The search resumes just past each frame found and stops at the first position where
            // no complete frame follows.
            while (FindOneDataPackage(cache, pos, out int length) is int pkg_pos && pkg_pos >= 0 && length > 0) {
                Package item = new(pkg_pos, length, new byte[length]);
                Array.Copy(cache.Buffer, pkg_pos, item.data, 0, length);
                list.Add(item);
                pos = pkg_pos + length;
            }

            return list;
        }

        private int FindOneDataPackage(Cache cache, int start, out int length)
        {
            length = 0;
            // test filter, improve the speed of finding package
            for (int i = start, addr = cache.Buffer[start]; i <= cache.Used - 5; i++, addr = cache.Buffer[i]) {
                // test function code
                if (cache.Buffer[i + 1] == 3 && sensors.Any(s => s.sensor.address == addr)) {
                    // Only the low nibble of the count byte is used, so a frame carries at most 15
                    // data bytes; a count of 4 gives a 9-byte frame.
                    int data_length = cache.Buffer[i + 2] & 0xF;
                    // test crc16 field
                    if (i + data_length + 5 <= cache.Used) {
                        // When the whole frame is not yet in the buffer, this candidate is skipped
                        // and the scan moves on.
                        int crc16 = HexHelper.CRC16(cache.Buffer, i, i + data_length + 3);
                        // The received CRC is read high byte first, to match the integer that
                        // CRC16 returns.
                        int tail16 = cache.Buffer[i + data_length + 3] << 8 | cache.Buffer[i + data_length + 4];
                        // pass all test
                        if (crc16 == tail16) {
                            length = data_length + 5;
                            return i;
                        }
                    }
                }
            }
            return -1;
        }

        private class SensorData
        {
            internal Sensor sensor { get; init; }
            /// <summary>
            /// Holds the JSON fragment from the last frame, such as "co2": 400; it stays null until
            /// the sensor first replies.
            /// </summary>
            internal string text; // value of this sensor
            internal DateTime receivedTime { get; set; }
            internal SensorData(Sensor sensor)
            {
                this.sensor = sensor;
                // DateTime.MinValue marks a sensor that has not replied yet.
                this.receivedTime = DateTime.MinValue;
            }
        }
    }
}
