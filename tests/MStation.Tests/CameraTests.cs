/*
 * Exercises the station's camera HTTP endpoints through the shared Station fixture: login and
 * logout, PTZ control, preset points, listing by type, stream pushing and detection processes.
 * Each test inserts its own camera rows, so tests sharing the fixture's database never depend on
 * each other's ids. Reachability tests open loopback TcpListeners on the camera's port and on the
 * media server's rtmp port. Results are checked through JSON replies, raw database rows, files on
 * disk and the process table.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

namespace MStation.Tests;

public class CameraTests : IClassFixture<Station>
{
    private readonly Station st;

    public CameraTests(Station station) { st = station; }

    /// <summary>
    /// Inserts a camera on a free port and logs it in. A non-negative login id counts as success,
    /// so callers can go straight on with the returned cid.
    /// </summary>
    private async Task<int> LoggedInCamera()
    {
        var cid = await st.InsertCamera(Station.FreePort());
        Assert.True((await st.Json($"/PTZCamera/Login?cid={cid}")).GetInt32() >= 0);
        return cid;
    }

    /// <summary>
    /// A camera port and the media server's rtmp_port that accept connections.
    /// </summary>
    private (TcpListener camera, TcpListener media) Reachable()
    {
        // Port 0 lets the OS pick a free port, which the caller reads back from LocalEndpoint to
        // insert the camera.
        var camera = new TcpListener(IPAddress.Loopback, 0);
        // This listener must take the fixed RtmpPort, so Start throws if that port is already
        // bound.
        var media = new TcpListener(IPAddress.Loopback, st.RtmpPort);
        camera.Start();
        media.Start();
        return (camera, media);
    }

    /// <summary>
    /// Raw JSON text makes two positions comparable with a single string equality.
    /// </summary>
    private async Task<string> Current(int cid) => (await st.Json($"/PTZCamera/GetCurrent?cid={cid}")).GetRawText();

    [Fact]
    public async Task LoginAndLogoutACameraRow()
    {
        var cid = await LoggedInCamera();
        Assert.Contains((await st.Json("/PTZCamera/List")).EnumerateArray(), c => c.GetProperty("id").GetInt32() == cid);
        Assert.True((await st.Json($"/PTZCamera/Logout?cid={cid}")).GetBoolean());
        // Once logged out the camera has no session, so GetCurrent answers 500. Id 9999 is never
        // inserted by any test.
        Assert.Equal(HttpStatusCode.InternalServerError, (await st.Call($"/PTZCamera/GetCurrent?cid={cid}")).status);
        Assert.Equal(HttpStatusCode.InternalServerError, (await st.Call("/PTZCamera/Login?cid=9999")).status);
    }

    [Fact]
    public async Task ControlMovesTheCameraAndUnknownCodesAreRefused()
    {
        var cid = await LoggedInCamera();
        var codes = (await st.Json("/PTZCamera/ControlCodeList")).EnumerateArray().Select(c => c.GetString()).ToList();
        // 11 matches the member count of PTZControlEnum.
        Assert.Equal(11, codes.Count);
        Assert.Contains("PAN_LEFT", codes);

        var before = await st.Json($"/PTZCamera/GetCurrent?cid={cid}");
        Assert.True((await st.Json($"/PTZCamera/ControlStart?cid={cid}&code=PAN_LEFT")).GetBoolean());
        Assert.True((await st.Json($"/PTZCamera/ControlStop?cid={cid}&code=PAN_LEFT")).GetBoolean());
        var after = await st.Json($"/PTZCamera/GetCurrent?cid={cid}");
        // A start and stop of PAN_LEFT must lower pan and leave tilt as it was.
        Assert.True(after.GetProperty("pan").GetInt32() < before.GetProperty("pan").GetInt32());
        Assert.Equal(before.GetProperty("tilt").GetInt32(), after.GetProperty("tilt").GetInt32());

        // FOCUS_NEAR is not in the code list, and the refusal text must match exactly. A second
        // camera that never logged in is refused as well.
        Assert.Equal((HttpStatusCode.InternalServerError, "不支持此指令码."), await st.Call($"/PTZCamera/ControlStart?cid={cid}&code=FOCUS_NEAR"));
        var other = await st.InsertCamera(Station.FreePort());
        Assert.Equal(HttpStatusCode.InternalServerError, (await st.Call($"/PTZCamera/ControlStart?cid={other}&code=PAN_LEFT")).status);

        var scope = await st.Json($"/PTZCamera/GetScope?cid={cid}");
        Assert.True(scope.GetProperty("panMin").GetInt32() < scope.GetProperty("panMax").GetInt32());
        Assert.True(scope.GetProperty("tiltMin").GetInt32() < scope.GetProperty("tiltMax").GetInt32());
        Assert.True(scope.GetProperty("zoomMin").GetInt32() < scope.GetProperty("zoomMax").GetInt32());
    }

    [Fact]
    public async Task PresetPointsAreSavedReachedAndCleaned()
    {
        var cid = await LoggedInCamera();
        await st.Json("/PresetPoint/CreateData");
        // Index 1 picks the second point of the list, which is why the photo name below ends in
        // -2. The zoom-in moves the camera before it is saved.
        var pid = (await st.Json($"/PTZCamera/PresetPointList?cid={cid}"))[1].GetProperty("id").GetInt32();
        await st.Json($"/PTZCamera/ControlStart?cid={cid}&code=ZOOM_IN");

        Assert.True((await st.Json($"/PTZCamera/PresetPointSave?pid={pid}")).GetBoolean());
        var pos = await st.Json($"/PTZCamera/GetCurrent?cid={cid}");
        // The row's data must hold p, t and z equal to the position read right after saving.
        var saved = await st.Row($"select data, photo from tb_preset_point where id={pid}");
        var data = JsonDocument.Parse(saved[0].GetString()!).RootElement;
        Assert.Equal(pos.GetProperty("pan").GetInt32(), data.GetProperty("p").GetInt32());
        Assert.Equal(pos.GetProperty("tilt").GetInt32(), data.GetProperty("t").GetInt32());
        Assert.Equal(pos.GetProperty("zoom").GetInt32(), data.GetProperty("z").GetInt32());
        Assert.Equal($"{cid}-2.jpg", saved[1].GetString());
        var photo = Path.Combine(st.Dir, "wwwroot", "image", "points", $"{cid}-2.jpg");
        Assert.True(File.Exists(photo));

        // Goto must bring the camera back to exactly the saved position, compared as raw JSON.
        var at = await Current(cid);
        await st.Json($"/PTZCamera/ControlStart?cid={cid}&code=DOWN_RIGHT");
        Assert.NotEqual(at, await Current(cid));
        Assert.True((await st.Json($"/PTZCamera/PresetPointGoto?pid={pid}")).GetBoolean());
        Assert.Equal(at, await Current(cid));

        Assert.True((await st.Json($"/PTZCamera/PresetPointClean?pid={pid}")).GetBoolean());
        // Cleaning empties both columns and deletes the photo, after which Goto on that point
        // fails.
        Assert.Equal("[\"\",\"\"]", (await st.Row($"select data, photo from tb_preset_point where id={pid}")).GetRawText());
        Assert.False(File.Exists(photo));
        Assert.Equal(HttpStatusCode.InternalServerError, (await st.Call($"/PTZCamera/PresetPointGoto?pid={pid}")).status);
    }

    [Fact]
    public async Task CameraListFiltersByType()
    {
        var ptz = await st.InsertCamera(Station.FreePort());
        // A dictionary row with code Cam_Fixed gives a second camera type to filter on.
        var fixedType = await st.Insert("tb_dictionary", "parent_id, name, code, sort", "1, 'fixed', 'Cam_Fixed', 2");
        var fixedCam = await st.InsertCamera(Station.FreePort(), fixedType);

        var ptzList = (await st.Json("/Camera/List?type=Cam_PTZ")).EnumerateArray().Select(c => c.GetProperty("id").GetInt32()).ToList();
        Assert.Contains(ptz, ptzList);
        Assert.DoesNotContain(fixedCam, ptzList);
        var all = await st.Json("/Camera/List?type=");
        // An empty type lists every camera, and the fixed camera's setting must carry 8000 as its
        // second port.
        Assert.Contains(all.EnumerateArray(), c => c.GetProperty("id").GetInt32() == fixedCam && c.GetProperty("setting").GetProperty("ports")[1].GetInt32() == 8000);
        // A quoted, SQL-like type value must be refused, with a message that echoes it exactly.
        Assert.Equal((HttpStatusCode.InternalServerError, "不合法的type: x' or ''='"), await st.Call("/Camera/List?type=" + Uri.EscapeDataString("x' or ''='")));
    }

    [Fact]
    public async Task ActivatePushesTheStreamUntilDeactivated()
    {
        var (camera, media) = Reachable();
        var cid = await st.InsertCamera(((IPEndPoint)camera.LocalEndpoint).Port);
        try
        {
            // The process key is push_rtmp, cid, channel and cstype joined by dashes, here channel
            // 1 and cstype 2.
            Assert.True((await st.Json($"/Camera/Activate?cid={cid}&channel=1&cstype=2")).GetBoolean());
            Assert.Contains((await st.Json("/Camera/ListProcesses")).EnumerateArray(), p => p.GetProperty("key").GetString() == $"push_rtmp-{cid}-1-2");
            Assert.True((await st.Json($"/Camera/Deactivate?cid={cid}&channel=1&cstype=2")).GetBoolean());
            Assert.DoesNotContain((await st.Json("/Camera/ListProcesses")).EnumerateArray(), p => p.GetProperty("key").GetString() == $"push_rtmp-{cid}-1-2");
            // A second Deactivate finds no process and returns false.
            Assert.False((await st.Json($"/Camera/Deactivate?cid={cid}&channel=1&cstype=2")).GetBoolean());
        }
        finally { media.Stop(); }

        // The media listener is stopped and nothing listens on this port. Both checks therefore
        // fail, and the message must name both ports.
        var closed = Station.FreePort();
        var offline = await st.InsertCamera(closed);
        var (status, msg) = await st.Call($"/Camera/Activate?cid={offline}&channel=1&cstype=2");
        Assert.Equal(HttpStatusCode.InternalServerError, status);
        Assert.Equal($"远程摄像机端口127.0.0.1:{closed}不可访问.本地流媒体服务器端口{st.RtmpPort}不可访问", msg);
        camera.Stop();
    }

    [Fact]
    public async Task DetectingRunsTheVisionProcessUntilStopped()
    {
        var (camera, media) = Reachable();
        try
        {
            var cid = await st.InsertCamera(((IPEndPoint)camera.LocalEndpoint).Port);
            bool Detecting(JsonElement list) => list.EnumerateArray().Single(c => c.GetProperty("id").GetInt32() == cid).GetProperty("detecting").GetBoolean();

            Assert.True((await st.Json($"/Camera/StartDectecting?cid={cid}&chase=true")).GetBoolean());
            Assert.True(Detecting(await st.Json("/Camera/ListDetectorCamera")));
            // The pid comes from ListProcesses under key pull_detecting_push-cid-1-2. Reading
            // /proc/pid/cmdline ties this check to Linux.
            var pid = (await st.Json("/Camera/ListProcesses")).EnumerateArray().Single(p => p.GetProperty("key").GetString() == $"pull_detecting_push-{cid}-1-2").GetProperty("value").GetInt32();
            var cmdline = File.ReadAllText($"/proc/{pid}/cmdline");
            Assert.Contains("MVisionProcess", cmdline);
            // The process arguments must carry the camera id, userId=-1 and the loopback ip.
            Assert.Contains($"camId={cid}&userId=-1&ip=127.0.0.1", cmdline);

            Assert.True((await st.Json($"/Camera/StopDectecting?cid={cid}")).GetBoolean());
            Assert.False(Detecting(await st.Json("/Camera/ListDetectorCamera")));
            // Starting detection on an id that was never inserted fails with 500.
            Assert.Equal(HttpStatusCode.InternalServerError, (await st.Call("/Camera/StartDectecting?cid=9999&chase=false")).status);
        }
        finally
        {
            media.Stop();
            camera.Stop();
        }
    }
}
