/*
 * Exposes PTZ camera operations as POST API methods keyed by camera id. Login opens a session on
 * the shared static controller and stores its handle per camera in this instance's map. The
 * control, scope, position and preset methods look that handle up, so calling them before Login
 * for the same camera makes the dictionary indexer throw KeyNotFoundException. Preset points are
 * rows in tb_preset_point. Saving one sets the preset on the camera, captures a snapshot under the
 * web directory and writes the current position into the row. Cleaning clears all three.
 */
using MStation.Entities;
using MStation.Features;
using MStation.Devices;
using MStation.LocalData;
using Microsoft.Extensions.Configuration;
using System.Text.Json;
using static MStation.Devices.PTZCameraController;

namespace MStation.Interfaces
{
    [API("/PTZCamera", API.HttpMethod.POST)]
    public class PTZCameraInterface : BaseDataInterface
    {
        public PTZCameraInterface(IConfigurationSection conf) : base(conf)
        {
        }

        [API(API.HttpMethod.NONE)]
        public object List()
        { 
            return dbc.Query<Camera>("select * from vw_ethernet_device where type_code = 'Cam_PTZ' and deleted=0 order by sort");
        }

        [API(API.HttpMethod.NONE)]
        [ApiTest("cid=4")]
        public int Login(int cid)
        {
            int handle = TryLogin(dbc, cid, out string msg);
            // Only a non-negative handle counts as a successful login; a negative one is never
            // stored and its message is thrown.
            // A repeated login releases the earlier handle, so no session is left open on the camera.
            if (handle >= 0 && cameraUsers.TryGetValue(cid, out int old)) cam.Logout(old, out _);
            if (handle >= 0) cameraUsers[cid] = handle;
            if (handle < 0) throw new Exception(msg);
            return handle;
        }

        [API(API.HttpMethod.NONE)]
        [ApiTest("cid=4")]
        public bool Logout(int cid)
        {
            // An unknown camera id returns true without contacting the camera. The handle is
            // removed before the camera logout, so a failed logout still forgets it.
            if (cameraUsers.ContainsKey(cid))
            {
                int userID = cameraUsers[cid];
                cameraUsers.Remove(cid);
                if (!cam.Logout(userID, out string msg))
                    throw new Exception(msg);
                return true;
            }
            else return true;
        }

        /// <summary>
        /// Whitelist of accepted control codes; each name must match a PTZControlEnum member for
        /// Enum.Parse in GetPTZControlEnum.
        /// </summary>
        private const string CODES = "ZOOM_IN,ZOOM_OUT,TILT_UP,TILT_DOWN,PAN_LEFT,PAN_RIGHT,UP_LEFT,UP_RIGHT,DOWN_LEFT,DOWN_RIGHT,PAN_AUTO";

        /// <summary>
        /// Static, so every instance and the static TryLogin share one controller.
        /// </summary>
        private static PTZCameraController cam = new PTZCameraController();

        /// <summary>
        /// Maps camera id to login handle; only Login adds entries and only Logout removes them.
        /// </summary>
        private Dictionary<int, int> cameraUsers = new ();

        [API(API.HttpMethod.NONE)]
        public List<string> ControlCodeList()
        {
            return CODES.Split(',').ToList();
        }

        [API(API.HttpMethod.NONE)]
        [ApiTest("cid=4&code=PAN_LEFT")]
        public bool ControlStart(int cid, string code)
        {            
            PTZControlEnum pce = GetPTZControlEnum(code);

            // The controller's failure message becomes the exception text.
            if (!cam.Start(cameraUsers[cid], 1, pce, out String msg))
                throw new Exception(msg);

            return true;
        }

        [API(API.HttpMethod.NONE)]
        [ApiTest("cid=4&code=PAN_LEFT")]
        public bool ControlStop(int cid, string code)
        {
            PTZControlEnum pce = GetPTZControlEnum(code);

            if (!cam.Stop(cameraUsers[cid], 1, pce, out String msg))
                throw new Exception(msg);

            return true;
        }

        [API(API.HttpMethod.NONE)]
        [ApiTest("cid=4")]
        public PTZScope GetScope(int cid)
        {
            if (!cam.GetScope(cameraUsers[cid], out PTZScope scope, out String msg))
                throw new Exception(msg);
            return scope;
        }

        [API(API.HttpMethod.NONE)]
        [ApiTest("cid=4")]
        public PTZPosition GetCurrent(int cid)
        {
            if (!cam.GetCurrent(cameraUsers[cid], out int pan, out int tilt, out int zoom, out String msg))
                throw new Exception(msg);

            return new PTZPosition(pan, tilt, zoom);
        }

        [API(API.HttpMethod.NONE)]
        [ApiTest("cid=4")]
        public List<PresetPointV> PresetPointList(int cid)
        {
            string sql = $"select * from vw_preset_point where camera_id={cid} and deleted=0 order by point_id";
            var rsp = dbc.Query<PresetPointV>(sql);
            return rsp;
        }

        [API(API.HttpMethod.NONE)]
        [ApiTest("pid=3")]
        public bool PresetPointSave(int pid)
        {
            string msg = "", err = "";

            // Short-circuits: the camera preset is set only when the row's id, camera id and point
            // id are all positive.
            bool b1 = GetPresetPoint(pid, out int cid, out int cpid) && cam.PresetSave(cameraUsers[cid], 1, cpid, out msg);

            string fd = $"{conf["webDir"]}/image/points";
            if (!Directory.Exists(fd)) Directory.CreateDirectory(fd);

            // Snapshot path is "<webDir>/image/points/<cid>-<cpid>.jpg", e.g. camera 4, point 2
            // gives "4-2.jpg".
            bool b2 = b1 && cam.Capture(cameraUsers[cid], 1, $"{fd}/{cid}-{cpid}.jpg", out err);

            // The position is read even when b1 or b2 is false, and this throws if the camera has
            // no stored handle.
            PTZPosition pos = GetCurrent(cid);

            // Doubled braces in the interpolated string yield literal braces; pan 100, tilt 20,
            // zoom 1 stores data '{"p":100, "t":20, "z":1}'.
            var sql = $"update tb_preset_point set data='{{\"p\":{pos.pan}, \"t\":{pos.tilt}, \"z\":{pos.zoom}}}', photo='{cid}-{cpid}.jpg' where camera_id={cid} and point_id={cpid}";
            bool b3 = b2 && dbc.ExecuteNonQuery(sql) > 0;

            // If the camera preset was set but the capture or row update failed, the preset, image
            // and row are cleared. An exception from that clean replaces the one below.
            if (b1 && !b3) PresetPointClean(pid);

            // The message joins the preset and capture messages; either may be empty.
            if (!b3) throw new Exception(msg + err);

            return true;
        }

        [API(API.HttpMethod.NONE)]
        [ApiTest("pid=3")]
        public bool PresetPointClean(int pid)
        {
            string msg = "";
            bool bo1 = GetPresetPoint(pid, out int cid, out int cpid) && cam.PresetClean(cameraUsers[cid], 1, cpid, out msg);

            string imagePath = conf["webDir"] + "/image/points";
            string imageFile = $"{imagePath}/{cid}-{cpid}.jpg";

            // The snapshot is deleted whether or not the camera clear succeeded.
            if (File.Exists(imageFile))
            {
                File.Delete(imageFile);
            }

            var sql = $"update tb_preset_point set data='', photo='' where camera_id={cid} and point_id={cpid}";
            bool bo2 = dbc.ExecuteNonQuery(sql) > 0;

            // Non-short-circuit & over already computed flags. This fails if either the camera
            // clear or the row update failed. When only the update failed, msg can be empty.
            if (!(bo1 & bo2))
                throw new Exception(msg);

            return true;
        }

        [API(API.HttpMethod.NONE)]
        [ApiTest("pid=3")]
        public bool PresetPointGoto(int pid)
        {
            string msg = "";
            // If the row lookup fails, the camera is not called and the exception carries an empty
            // message.
            if (!GetPresetPoint(pid, out int cid, out int cpid) || !cam.PresetGoto(cameraUsers[cid], 1, cpid, out msg))
                throw new Exception(msg);

            return true;
        }

        private PTZControlEnum GetPTZControlEnum(string code)
        {
            // Rejects codes outside CODES before parsing, so Enum.Parse only ever sees a
            // whitelisted name.
            if (!CODES.Split(',').Contains(code)) throw new Exception("不支持此指令码.");
            return (PTZControlEnum)Enum.Parse(typeof(PTZControlEnum), code);
        }

        /// <summary>
        /// Static so it can log in without an instance. It reads the device row and its settings
        /// JSON and logs in on the second entry of the ports array. Missing settings text is parsed
        /// as an empty object, and an absent ip, account or password becomes an empty string.
        /// </summary>
        public static int TryLogin(SQLiteConnector dbc, int cid, out string msg)
        {
            string sql = $"select * from vw_ethernet_device where id={cid} and deleted=0";
            EthernetDeviceV ed = dbc.QueryOne<EthernetDeviceV>(sql);
            CameraSetting? cs = JsonSerializer.Deserialize<CameraSetting>(ed.settings ?? "{}");
            return cam.Login(ed.ip ?? "", cs?.ports[1] ?? 0, cs?.account ?? "", cs?.password ?? "", out msg);
        }

        private bool GetPresetPoint(int pid, out int cid, out int cpid)
        {
            // cid and cpid are set from the row even when the result is false. The result is true
            // only when the row id, camera id and point id are all positive.
            PresetPoint pp = dbc.QueryOne<PresetPoint>($"select * from tb_preset_point where id={pid}");
            cid = Convert.ToInt32(pp.camera_id);
            cpid = Convert.ToInt32(pp.point_id);
            return pp.id > 0 && cid > 0 && cpid > 0;
        }
    }
}
