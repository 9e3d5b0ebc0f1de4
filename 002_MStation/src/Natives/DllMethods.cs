/*
 * Declares imports from the native MStationLib.dll: a job call taking a process id, and camera
 * calls for login, logout, PTZ control, reading the current PTZ position and its ranges, preset
 * commands and capture to a path. Input strings go out as ANSI (LPStr), and messages come back
 * through out parameters as UTF-16 (LPWStr). The ref ints carry values back from the native call,
 * and the camera calls after login take an int userId.
 */
using System.Runtime.InteropServices;
namespace MStation.Natives;

public class DllMethods
{
    [DllImport("MStationLib.dll")]
    public static extern int JobAssign(int pid);

    [DllImport("MStationLib.dll")]
    public static extern int CamLogin([MarshalAs(UnmanagedType.LPStr)] string ip, int port, [MarshalAs(UnmanagedType.LPStr)] string account, [MarshalAs(UnmanagedType.LPStr)] string password, [MarshalAs(UnmanagedType.LPWStr)] out string msg);

    [DllImport("MStationLib.dll")]
    public static extern bool CamLogout(int userId, [MarshalAs(UnmanagedType.LPWStr)] out string msg);

    [DllImport("MStationLib.dll")]
    public static extern bool CamPTZControl(int userId, int channel, int cmd, bool startOrStop, [MarshalAs(UnmanagedType.LPWStr)] out string msg);

    [DllImport("MStationLib.dll")]
    public static extern bool CamPTZGetCurrent(int userId, ref int pan, ref int tilt, ref int zoom, [MarshalAs(UnmanagedType.LPWStr)] out string msg);

    [DllImport("MStationLib.dll")]
    public static extern bool CamPTZGetScope(int userId, ref int panMin, ref int panMax, ref int tiltMin, ref int tiltMax, ref int zoomMin, ref int zoomMax, [MarshalAs(UnmanagedType.LPWStr)] out string msg);

    [DllImport("MStationLib.dll")]
    public static extern bool CamPresetCommand(int userId, int channel, int index, int cmd, [MarshalAs(UnmanagedType.LPWStr)] out string msg);

    [DllImport("MStationLib.dll")]
    public static extern bool CamCapture(int userId, int channel, [MarshalAs(UnmanagedType.LPStr)] string path, [MarshalAs(UnmanagedType.LPWStr)] out string msg);
}
