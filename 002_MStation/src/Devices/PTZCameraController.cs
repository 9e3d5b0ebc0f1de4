/*
 * Thin wrapper over the native camera functions in DllMethods. Each public method forwards its
 * arguments and returns the native result, and it replaces a null message with "" so callers can
 * use msg without a null check. Start and Stop share Control, which differs only in the
 * startOrStop flag. The three preset methods share Preset, which passes one of the SDK preset
 * command numbers. Login yields the user id that the later calls take. GetScope and GetCurrent
 * turn the native ref outputs into a PTZScope record or out ints.
 */
using MStation.Natives;

namespace MStation.Devices
{
    /// <summary>
    /// PTZ camera calls through the native camera library; a null message from it becomes "".
    /// </summary>
    public class PTZCameraController
    {
        /// <summary>
        /// PTZ command codes of the camera SDK, passed to CamPTZControl as cmd.
        /// </summary>
        public enum PTZControlEnum
        {
            ZOOM_IN = 11,
            ZOOM_OUT = 12,
            TILT_UP = 21,
            TILT_DOWN = 22,
            PAN_LEFT = 23,
            PAN_RIGHT = 24,
            UP_LEFT = 25,
            UP_RIGHT = 26,
            DOWN_LEFT = 27,
            DOWN_RIGHT = 28,
            PAN_AUTO = 29
        }

        /// <summary>
        /// Movement limits as CamPTZGetScope reports them, one min and one max per axis.
        /// </summary>
        public record PTZScope(int panMin, int panMax, int tiltMin, int tiltMax, int zoomMin, int zoomMax);

        // Preset commands of the camera SDK
        private const int SET_PRESET = 8;
        private const int CLE_PRESET = 9;
        private const int GOTO_PRESET = 39;

        public int Login(string ip, int port, string account, string password, out string msg)
        {
            var userId = DllMethods.CamLogin(ip, port, account, password, out msg);
            msg ??= "";
            return userId;
        }

        public bool Logout(int userId, out string msg)
        {
            var ok = DllMethods.CamLogout(userId, out msg);
            msg ??= "";
            return ok;
        }

        public bool Start(int userId, int channel, PTZControlEnum cmd, out string msg) => Control(userId, channel, cmd, true, out msg);

        public bool Stop(int userId, int channel, PTZControlEnum cmd, out string msg) => Control(userId, channel, cmd, false, out msg);

        /// <summary>
        /// startOrStop true begins the motion and false ends it. The enum is cast to its SDK
        /// number, so PAN_LEFT goes out as 23.
        /// </summary>
        private bool Control(int userId, int channel, PTZControlEnum cmd, bool startOrStop, out string msg)
        {
            var ok = DllMethods.CamPTZControl(userId, channel, (int)cmd, startOrStop, out msg);
            msg ??= "";
            return ok;
        }

        public bool GetScope(int userId, out PTZScope scope, out string msg)
        {
            // ref arguments need assigned locals; any the native call leaves untouched stay 0 in
            // the scope.
            int panMin = 0, panMax = 0, tiltMin = 0, tiltMax = 0, zoomMin = 0, zoomMax = 0;
            var ok = DllMethods.CamPTZGetScope(userId, ref panMin, ref panMax, ref tiltMin, ref tiltMax, ref zoomMin, ref zoomMax, out msg);
            // The scope is built even when ok is false, so a caller must check the result before
            // using it.
            scope = new PTZScope(panMin, panMax, tiltMin, tiltMax, zoomMin, zoomMax);
            msg ??= "";
            return ok;
        }

        public bool GetCurrent(int userId, out int pan, out int tilt, out int zoom, out string msg)
        {
            // out parameters start unassigned and ref needs assigned variables, hence the zeroing
            // before the call.
            pan = tilt = zoom = 0;
            var ok = DllMethods.CamPTZGetCurrent(userId, ref pan, ref tilt, ref zoom, out msg);
            msg ??= "";
            return ok;
        }

        public bool PresetSave(int userId, int channel, int index, out string msg) => Preset(userId, channel, index, SET_PRESET, out msg);

        public bool PresetClean(int userId, int channel, int index, out string msg) => Preset(userId, channel, index, CLE_PRESET, out msg);

        public bool PresetGoto(int userId, int channel, int index, out string msg) => Preset(userId, channel, index, GOTO_PRESET, out msg);

        /// <summary>
        /// cmd is SET_PRESET, CLE_PRESET or GOTO_PRESET; index chooses the preset slot on that
        /// channel.
        /// </summary>
        private bool Preset(int userId, int channel, int index, int cmd, out string msg)
        {
            var ok = DllMethods.CamPresetCommand(userId, channel, index, cmd, out msg);
            msg ??= "";
            return ok;
        }

        public bool Capture(int userId, int channel, string path, out string msg)
        {
            var ok = DllMethods.CamCapture(userId, channel, path, out msg);
            msg ??= "";
            return ok;
        }
    }
}
