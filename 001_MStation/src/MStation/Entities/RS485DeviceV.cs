/*
 * The device row plus its type's name and code and its Ethernet device's name, ip and port.
 */
namespace MStation.Entities
{
    public record struct RS485DeviceV(int id, string name, int address, int type_id, int? ethernet_device_id, int interval, int? sort, string remark, int deleted, string type_name,string type_code,string ethernet_device_name,string ip, int? port);
}
