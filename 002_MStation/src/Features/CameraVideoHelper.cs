/*
 * Starts and stops ffmpeg and MVisionProcess child processes for cameras, keeping each process id
 * in a dictionary under a string key built from the job kind and its parameters. LoadSetting must
 * run first: it reads the media server ports and the web directory and sets the flag that the
 * push, pull and detect starts check. Pushing relays a camera's RTSP stream to the local RTMP
 * server, pulling records it to a numbered .ts part in a temp folder, and concat joins those parts
 * into one file in the video folder. All dictionary access goes through one lock.
 */
using Microsoft.Extensions.Configuration;
using MStation.Common;
using MStation.Entities;
using MStation.Interfaces;
using MStation.LocalData;
using MShared.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;

namespace MStation.Features
{
    public class CameraVideoHelper
    {
        private static CameraVideoHelper instance;
        private record struct MediaServerSetting(string account, int rtmpPort, int rtspPort);

        private readonly SubProcessHelper proc = new();
        private readonly Dictionary<string, int> processes = new();

        private MediaServerSetting mss = new();
        private readonly object locker = new();
        private bool initial = false;
        private string webDir = "";

        private CameraVideoHelper() { }

        public static CameraVideoHelper Instance => instance ??= new();

        public bool LoadSetting(IConfigurationSection configure)
        {
            var ms = configure.GetSection("MediaServer");
            // A missing or non-numeric rtmp_port or rtsp_port makes int.Parse throw, so the method
            // fails instead of returning false.
            mss = new(ms["account"], int.Parse(ms["rtmp_port"]), int.Parse(ms["rtsp_port"]));
            webDir = configure["webDir"];

            var vdir = $@"{webDir}/video";
            if (!Directory.Exists(vdir)) Directory.CreateDirectory(vdir);
            var tdir = $@"{vdir}/temp~";
            if (!Directory.Exists(tdir)) Directory.CreateDirectory(tdir);
            // The flag is true only when both folders exist after the create attempts.
            return initial = Directory.Exists(vdir) && Directory.Exists(tdir);
        }

        #region helpers

        private string VideoDir => $@"{webDir}/video";
        private string TempDir => $@"{VideoDir}/temp~";

        /// <summary>
        /// Any other value yields an empty string, so the URLs built from it end in a bare slash.
        /// </summary>
        private string CodeStreamType(int cstype) => cstype switch
        {
            1 => "main",
            2 => "sub",
            3 => "stream3",
            _ => "",
        };

        public async Task<(bool, string)> StartPushing(CameraSettingV cs, int channel, int cstype)
        {
            var type = CodeStreamType(cstype);
            var rtsp = $"rtsp://{cs.account}:{cs.password}@{cs.ip}:{cs.port}/h264/ch{channel}/{type}";
            var rtmp = $"rtmp://127.0.0.1:{mss.rtmpPort}/{mss.account}/cam{cs.id}/{type}";

            var msg = initial ? "" : "未初始化流媒体服务器设置";
            if (initial)
            {
                // Both probes run before either result is checked, so the message can name both
                // unreachable ports at once.
                var available_camera = await Available(cs.ip, cs.port);
                var available_server = await Available("127.0.0.1", mss.rtmpPort);
                if (available_camera & available_server)
                {
                    // With no codec set, "copy" forwards the video without re-encoding.
                    var vcodec = string.IsNullOrEmpty(cs.vcodec) ? "copy" : cs.vcodec;
                    var args = $"-i {rtsp} -vcodec {vcodec} -acodec copy -f flv -y {rtmp}";
                    var key = GetPushingKey(cs.id, channel, cstype);
                    // Also true when a process under this key is already running; no second one is
                    // started.
                    var result = TryStartProcess(key, "ffmpeg", args);
                    return (result, msg);
                }
                else
                {
                    msg += !available_camera ? $"远程摄像机端口{cs.ip}:{cs.port}不可访问." : "";
                    msg += !available_server ? $"本地流媒体服务器端口{mss.rtmpPort}不可访问" : "";
                }
            }
            return (false, msg);
        }

        public async Task<(bool, string)> StartPulling(string name, CameraSettingV cs, int channel, int cstype)
        {
            var type = CodeStreamType(cstype);
            var rtsp = $"rtsp://{cs.account}:{cs.password}@{cs.ip}:{cs.port}/h264/ch{channel}/{type}";

            if (initial && await Available(cs.ip, cs.port))
            {
                // The Annex B filter is needed for H.264 to go into an MPEG-TS container; the part
                // lands in the temp folder with a "~" prefix.
                var args = $"-i {rtsp} -c copy -bsf:v h264_mp4toannexb -f mpegts \"{TempDir}/~{name}.ts\" ";
                var key = GetPullingKey(name, cs.id, channel, cstype);
                var result = TryStartProcess(key, "ffmpeg", args);
                return (result, "");
            }

            var msg = initial ? $"远程摄像机端口{cs.ip}:{cs.port}不可访问." : "无效的流媒体服务器设置.";
            return (false, msg);
        }

        public bool StopPushing(long cid, int channel, int cstype) => StopProcess(GetPushingKey(cid, channel, cstype));
        public bool StopPulling(string name, long cid, int channel, int cstype) => StopProcess(GetPullingKey(name, cid, channel, cstype));

        public bool StartConcat(string guid, int count)
        {
            var fns = "";
            while (count-- > 0) fns = $@"{TempDir}/~{guid}-{count}.ts" + (fns == "" ? "" : "|") + fns;
            // The concat: protocol reads the parts one after another as one input; the AAC filter
            // rewrites ADTS audio headers while copying.
            var args = $@"-i ""concat:{fns}"" -c copy -bsf:a aac_adtstoasc ""{VideoDir}/{guid}.ts"" ";
            var key = GetConcatKey(guid);
            Logger.Info(this, $"StartConcat({guid}, count={count})");
            return TryStartProcess(key, "ffmpeg", args);
        }

        public bool StopConcat(string guid, int count)
        {
            // The parts are deleted whether or not a concat process was found under this key.
            var stopped = StopProcess(GetConcatKey(guid));
            var failed = 0;
            Logger.Info(this, $"StopConcat({guid}, count={count}), proc.stopped={stopped}");
            while (count-- > 0)
            {
                var ff = $@"{TempDir}/~{guid}-{count}.ts";
                try
                {
                    // File.Delete does not throw for a file that is not there, so a missing part
                    // does not count as a failure.
                    File.Delete(ff);
                }
                catch (Exception ex) // 文件被其他进程锁住时，FileInUse
                {
                    Logger.Error(this, ex);
                    failed++;
                }
            }
            // True when every part file could be deleted.
            return failed == 0;
        }

        public async Task<(bool, string)> StartDectecting(CameraSettingV cs, bool chase)
        {
            if (initial && await Available(cs.ip, cs.port))
            {
                var available_server = await Available("127.0.0.1", mss.rtmpPort);
                if (available_server)
                {
                    // Channel 1 and type 2 are fixed, so each camera has at most one detection
                    // process.
                    var key = GetDetectingKey(cs.id, 1, 2);
                    // Needs cs.ports to hold at least two entries; the second is passed as the
                    // service port.
                    var args = $"camId={cs.id}&userId=-1&ip={cs.ip}&port_rtsp={cs.port}&port_service={cs.ports[1]}&account={cs.account}&password={cs.password}&chase={chase}";
                    Logger.Info(this, $"StartDectecting({cs.id}, chase={chase})");
                    // The whole query-style string is quoted so the process gets it as one
                    // argument.
                    var result = TryStartProcess(key, "MVisionProcess", $"\"{args}\"");
                    return (result, "");
                }
                else
                {
                    return (false, "流媒体服务器离线");
                }
            }
            else
            {
                var msg = initial ? $"远程摄像机端口{cs.ip}:{cs.port}不可访问." : "无效的流媒体服务器设置.";
                return (false, msg);
            }
        }

        public bool StopDectecting(long cid)
        {
            var key = GetDetectingKey(cid, 1, 2);
            return StopProcess(key);
        }

        /// <summary>
        /// Copies the pairs under the lock, so callers can enumerate the snapshot while processes
        /// start or stop.
        /// </summary>
        public List<KeyValuePair<string, int>> ListProcesses
        {
            get
            {
                var list = new List<KeyValuePair<string, int>>();
                lock (locker) foreach (var item in processes) list.Add(new KeyValuePair<string, int>(item.Key, item.Value));
                return list;
            }
        }

        public static CameraSettingV GetCameraSetting(SQLiteConnector dbc, long cid)
        {
            var sql = $"select * from vw_ethernet_device where id={cid} and parent_type_code = 'Camera' and deleted=0";
            var cd = dbc.QueryOne<EthernetDeviceV>(sql);
            // The row must carry the requested id; otherwise null is returned.
            if (cd.id == cid)
            {
                var cs = JsonSerializer.Deserialize<CameraSettingV>(cd.settings ?? "{}");
                // Settings JSON without both account and password gives null; otherwise the id, ip
                // and port from the device row replace those in the JSON, with a null ip becoming
                // "" and a null port 0.
                if (cs?.account != null && cs?.password != null)
                {
                    return cs with
                    {
                        id = cd.id,
                        ip = cd.ip ?? "",
                        port = cd.port ?? 0,
                    };
                }
            }
            return null;
        }

        #endregion

        #region kernel methods

        /// <summary>
        /// Equal parameters give equal keys, which is how a repeated start is found and skipped.
        /// </summary>
        private string GetPushingKey(long cid, int channel, int cstype) => $"push_rtmp-{cid}-{channel}-{cstype}";
        private string GetPullingKey(string name, long cid, int channel, int cstype) => $"pull_mp4-{name}-{cid}-{channel}-{cstype}";
        private string GetConcatKey(string guid) => "concat-mp4-" + guid;
        private string GetDetectingKey(long cid, int channel, int cstype) => $"pull_detecting_push-{cid}-{channel}-{cstype}";

        private bool StopProcess(string key)
        {
            // The check and the removal hold the lock together, as in TryStartProcess.
            lock (locker) if (processes.ContainsKey(key))
            {
                proc.Stop(processes[key]);
                // The thread already holds this lock, and C# locks are re-entrant, so this nested
                // lock does not block.
                lock (locker) { processes.Remove(key); }
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Probes the port with a plain TCP connect; any exception, including a refused connection,
        /// returns false.
        /// </summary>
        private async Task<bool> Available(string ip, int port)
        {
            try
            {
                using var tcp = new TcpClient();
                await tcp.ConnectAsync(ip, port);
                tcp.Close();
                return true;
            }
            catch { return false; }
        }

        private bool TryStartProcess(string key, string name, string args)
        {
            proc.RemoveDeaths();
            // Under the lock, so two calls for one key never start two processes.
            lock (locker) return processes.ContainsKey(key) || AddOneProcess(key, proc.Start(name, args));
        }

        private bool AddOneProcess(string key, int pid)
        {
            // A non-positive id from proc.Start is treated as a failed start and nothing is
            // recorded.
            if (pid > 0)
            {
                lock (locker) { processes[key] = pid; }
                return true;
            }
            else return false;
        }

        #endregion
    }
}
