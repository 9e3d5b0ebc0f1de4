/*
 * Immutable records for camera data: a pan/tilt/zoom position, camera connection settings (alone
 * or with device id, address and port), and an id-name pair.
 */
using static MStation.Devices.PTZCameraController;

namespace MStation.Interfaces
{
    public record PTZPosition(int pan, int tilt, int zoom) { }

    public record CameraSetting(string account, string password, int[] ports, bool? stream3, string? vcodec) { }

    public record CameraSettingV(int id, string? ip, int port, string account, string password, int[] ports, bool? stream3, string? vcodec) { }

    public record struct IdName(int id, string name) { }
}
