/*
 * One configured sensor; interval is milliseconds between queries.
 */
namespace MStation.Devices
{
    public record struct Sensor(int id, int address, string type_code, int interval);
}
