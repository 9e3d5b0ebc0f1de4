/*
 * Record structs holding camera and light data: Camera and CameraD share address and setting
 * fields, differing in type_name versus a detecting flag, and the light records pair an id with a
 * status char or command code.
 */
namespace MStation.Interfaces
{
    /// <summary>
    /// 仅存储相机相关信息用于检查
    /// </summary>
    public record struct Camera(int id, string name, string ip, int port, CameraSetting setting, string type_name, string type_code);

    /// <summary>
    /// 仅存储相机相关信息用于检查
    /// </summary>
    public record struct CameraD(int id, string name, string ip, int port, CameraSetting setting, string type_code, bool detecting);

    public record struct LightStatus(int id, char status);
    public record struct LightCommandCode(int id, string code);

}
