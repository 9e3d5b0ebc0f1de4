/*
 * Value record naming a networked device by id, IP address and port.
 */
namespace MStation.Interfaces
{
    public record struct NetDevice(int id, string ip, int port);

}
