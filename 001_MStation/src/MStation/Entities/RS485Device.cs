/*
 * One RS485 device row, with an optional Ethernet device and sort.
 */
namespace MStation.Entities
{
    public record struct RS485Device(int id, string name, int address, int type_id, int? ethernet_device_id, int interval, int? sort, string remark, int deleted);
}
