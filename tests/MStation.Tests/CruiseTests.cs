/*
 * Runs a cruise task end to end. It saves two preset points on a logged-in camera, builds two
 * routes and a task in the database, then listens on the manager port while the task runs. It
 * checks the ordered messages received and the history row the run leaves. A second task adds a
 * route whose camera has no usable ports, and the test checks that this run's history log is its
 * own.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Xunit;

namespace MStation.Tests;

public class CruiseTests : IClassFixture<Station>
{
    private readonly Station st;

    public CruiseTests(Station station) { st = station; }

    /// <summary>
    /// The manager's listener: the runner probes it with one connection, then sends its frames on
    /// another; answers the messages up to concat_end.
    /// </summary>
    private static async Task<List<string>> Listen(TcpListener listener)
    {
        var messages = new List<string>();
        while (!messages.Any(m => m.StartsWith("concat_end")))
        {
            // Each accepted connection is read until it closes or concat_end arrives. The outer
            // loop then accepts the next connection, so a probe connection that sends nothing adds
            // no message.
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var head = new byte[6];
            // With throwOnEndOfStream false, a close by the peer returns fewer than 6 bytes, which
            // ends this connection.
            while (await stream.ReadAtLeastAsync(head, 6, false) == 6)
            {
                // Header bytes 4 and 5 give the body length big-endian, and two trailing bytes
                // follow that are not text. For example, 0x0012 reads 20 bytes, of which the first
                // 18 are text.
                var body = new byte[(head[4] << 8 | head[5]) + 2];
                await stream.ReadExactlyAsync(body);
                messages.Add(Encoding.UTF8.GetString(body, 0, body.Length - 2));
                if (messages.Last().StartsWith("concat_end")) break;
            }
        }
        return messages;
    }

    [Fact]
    public async Task RunGoesThroughEachRouteAndReportsToTheManager()
    {
        var cid = await st.InsertCamera(Station.FreePort());
        await st.Json($"/PTZCamera/Login?cid={cid}");
        await st.Json("/PresetPoint/CreateData");
        // Each of the first two points is saved after an UP_RIGHT move, so they hold different
        // positions.
        var points = (await st.Json($"/PTZCamera/PresetPointList?cid={cid}")).EnumerateArray().Take(2).Select(p => p.GetProperty("id").GetInt32()).ToList();
        foreach (var pid in points)
        {
            await st.Json($"/PTZCamera/ControlStart?cid={cid}&code=UP_RIGHT");
            Assert.True((await st.Json($"/PTZCamera/PresetPointSave?pid={pid}")).GetBoolean());
        }
        // Both routes name points with dwell 0 and timeout 10.
        var r1 = await st.Insert("tb_preset_route", "name, camera_id, points, timeout", $"'r1', {cid}, '[{{\"point\":1,\"dwell\":0}},{{\"point\":2,\"dwell\":0}}]', 10");
        var r2 = await st.Insert("tb_preset_route", "name, camera_id, points, timeout", $"'r2', {cid}, '[{{\"point\":1,\"dwell\":0}}]', 10");
        var tid = await st.Insert("tb_cruise_task", "name, routes", $"'patrol', '[{r1},{r2}]'");

        var listener = new TcpListener(IPAddress.Loopback, st.ManagerPort);
        listener.Start();
        // Listening starts before Run, so the runner's connections are accepted from the first.
        var heard = Listen(listener);
        Assert.True((await st.Json($"/CruiseTask/Run?tid={tid}&feedback=true")).GetBoolean());
        var messages = await heard.WaitAsync(TimeSpan.FromSeconds(90));
        listener.Stop();

        var history = await st.Row($"select guid, log, end, video from tb_cruise_history where task_id={tid}");
        var guid = history[0].GetString();
        // The order must be: task begin, each route's begin and end, task end, then concat_end
        // carrying the history row's guid.
        Assert.Equal(new[] { $"task_begin: tid={tid}", $"route_begin: cid={cid}, rid={r1}", $"route_end: cid={cid}, rid={r1}",
                             $"route_begin: cid={cid}, rid={r2}", $"route_end: cid={cid}, rid={r2}", $"task_end: tid={tid}", $"concat_end: guid={guid}" }, messages);
        var log = history[1].GetString()!;
        // Each route's log holds one ✓ per point before route_end.
        Assert.Contains("pointCount=2\n✓,✓,route_end", log);
        Assert.Contains("pointCount=1\n✓,route_end", log);
        Assert.Equal(JsonValueKind.String, history[2].ValueKind);
        // The video column is the guid with a .ts extension.
        Assert.Equal($"{guid}.ts", history[3].GetString());
        Assert.Contains((await st.Json("/DB/List?type=CruiseHistory")).EnumerateArray(), h => h.GetProperty("guid").GetString() == guid);

        // a second run's history holds only its own log; its fixed-camera route, whose camera
        // cannot log in, ends without waiting for its timeout
        var unreachable = await st.Insert("tb_ethernet_device", "name, type_id, ip, settings", "'no port', 2, '127.0.0.1', '{\"ports\":[0,0]}'");
        var r3 = await st.Insert("tb_preset_route", "name, camera_id, points, timeout", $"'fixed', {unreachable}, null, 60");
        var tid2 = await st.Insert("tb_cruise_task", "name, routes", $"'short', '[{r2},{r3}]'");
        // Run is called again on each poll until a history row for tid2 exists. After that, the
        // log column is polled until it holds a string.
        await Station.Poll(async () => { await st.Json($"/CruiseTask/Run?tid={tid2}"); return await st.Row($"select count(*) from tb_cruise_history where task_id={tid2}"); }, r => r[0].GetInt32() > 0);
        var log2 = await Station.Poll(() => st.Row($"select log from tb_cruise_history where task_id={tid2}"), r => r[0].ValueKind == JsonValueKind.String, 30);
        Assert.StartsWith($"task_begin: id={tid2}, name=short", log2[0].GetString());
        // Stop must report true after the runs.
        Assert.True((await st.Json("/CruiseTask/Stop")).GetBoolean());
    }
}
