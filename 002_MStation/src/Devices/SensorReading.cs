using System.Text.Json;

namespace MStation.Devices
{
    /// <summary>
    /// The latest readings of one adaptor's sensors: values is the JSON object as it came.
    /// </summary>
    public class SensorReading
    {
        public int id { get; set; }
        public JsonElement? values { get; set; }
        public string? times { get; set; }
        public string? err { get; set; }

        public SensorReading(int id)
        {
            this.id = id;
        }
    }
}
