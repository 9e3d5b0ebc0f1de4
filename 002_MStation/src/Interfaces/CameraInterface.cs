/*
 * Camera endpoints under /Camera list cameras from the device view, start and stop video pushing
 * and detection through the shared CameraVideoHelper, and report detection state. The constructor
 * loads PTZ cameras into an in-memory list, all marked not detecting. Starting and stopping
 * detection then update entries in that list, adding a camera read from the device table when its
 * id is not yet there. The list lives per instance and is never written back to the database.
 */
using MStation.Entities;
using MStation.Features;
using MStation.LocalData;
using Microsoft.Extensions.Configuration;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MStation.Interfaces;

[API("/Camera", API.HttpMethod.POST)]
public class CameraInterface : BaseDataInterface
{
    /// <summary>
    /// Fallback used when a settings string deserializes to null, as the JSON literal null does. A
    /// null settings column becomes "{}" first, so it yields a CameraSetting built by the
    /// deserializer instead.
    /// </summary>
    readonly CameraSetting defaultSettings = new CameraSetting("", "", new[]{-1,-1}, false, null);
    List<CameraD> detectorCameras = new List<CameraD>();

    public CameraInterface(IConfigurationSection configure) : base(configure)
    {
        var sql = "select * from vw_ethernet_device where type_code = 'Cam_PTZ' and deleted=0 order by sort";
        var list = dbc.Query<EthernetDeviceV>(sql);
        list.ForEach(dev =>
        {
            var cam = Cast<CameraD>(dev);
            var setting = JsonSerializer.Deserialize<CameraSetting>(dev.settings ?? "{}") ?? defaultSettings;
            detectorCameras.Add(cam with { setting = setting, detecting = false });
        });
    }

    [API(API.HttpMethod.NONE), ApiTest("type=Cam_PTZ")]
    public object List(string type)
    {
        // An empty type lists every camera subtype, since ''='' is then true in the SQL. Any other
        // value must be word characters only before it is spliced into the query; otherwise an
        // exception is thrown.
        if (string.IsNullOrEmpty(type) || new Regex(@"^\w+$").IsMatch(type)) {
            var sql = $"select * from vw_ethernet_device where parent_type_code = 'Camera' and (type_code='{type}' or ''='{type}') and deleted=0 order by sort";
            var ret = new List<Camera>();
            dbc.Query<EthernetDeviceV>(sql).ForEach(dev => {
                var cam = Cast<Camera>(dev);
                var setting = JsonSerializer.Deserialize<CameraSetting>(dev.settings ?? "{}") ?? defaultSettings;
                ret.Add(cam with { setting = setting });
            });
            return ret;
        };

        throw new Exception("不合法的type: " + type);
    }

    [API(API.HttpMethod.NONE), ApiTest("cid=3&channel=1&cstype=2")]
    public async Task<bool> Activate(int cid, int channel, int cstype)
    {
        var cs = CameraVideoHelper.GetCameraSetting(dbc, cid);
        // A missing setting, or one with id 0 or less, means the camera was not found, which fails
        // with an empty message.
        var (result, msg) = cs?.id > 0 ? await CameraVideoHelper.Instance.StartPushing(cs, channel, cstype) : (false, "");
        if( ! result ) { throw new Exception(msg); }
        return true;
    }

    [API(API.HttpMethod.NONE), ApiTest("cid=3&channel=1&cstype=2")]
    public bool Deactivate(int cid, int channel, int cstype)
    {
        return CameraVideoHelper.Instance.StopPushing(cid, channel, cstype);
    }

    [API(API.HttpMethod.NONE), ApiTest("cid=7&chase=true")]
    public async Task<bool> StartDectecting(int cid, bool chase)
    {
        var cs = CameraVideoHelper.GetCameraSetting(dbc, cid);
        if (cs?.id > 0)
        {
            var (started, msg) = await CameraVideoHelper.Instance.StartDectecting(cs, chase);
            // The cached state is set from the outcome before a failure is thrown, so a failed
            // start leaves the camera marked not detecting.
            UpdateCameraStatus(cs.id, started);

            if (started) { return true; }
            throw new Exception(msg);
        }
        throw new Exception($"无效的相机id {cid}");
    }

    [API(API.HttpMethod.NONE)]
    public List<CameraD> ListDetectorCamera()
    {
        return detectorCameras;
    }

    [API(API.HttpMethod.NONE), ApiTest("cid=7")]
    public bool StopDectecting(int cid)
    {
        var rs = CameraVideoHelper.Instance.StopDectecting(cid);
        // The camera is marked not detecting whatever the helper returns.
        UpdateCameraStatus(cid, false);
        return rs;
    }

    [API(API.HttpMethod.NONE)]
    public List<KeyValuePair<string, int>> ListProcesses()
    {
        return CameraVideoHelper.Instance.ListProcesses;
    }

    void UpdateCameraStatus(long cid, bool detecting)
    {
        var i = detectorCameras.FindIndex(c => c.id == cid);
        // with yields a copy, so the copy is written back at the same index.
        if(i >= 0) { detectorCameras[i] = detectorCameras[i] with { detecting = detecting }; return; };

        // Reads the table without the view, so fields that come only from the view stay unset; an
        // id with no row is not added.
        var ent = dbc.QueryOne<EthernetDeviceV>($"select * from tb_ethernet_device where id={cid}");
        if (ent.id != cid) return;
        var cam = Cast<CameraD>(ent);
        var setting = JsonSerializer.Deserialize<CameraSetting>(ent.settings ?? "{}") ?? defaultSettings;
        detectorCameras.Add(cam with { setting = setting, detecting = detecting });
    }
}
