using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using MStation.Features;
using Xunit;

namespace MStation.Tests;

public class StationTests : IClassFixture<Station>
{
    private readonly Station st;

    public StationTests(Station station) { st = station; }

    private static string Base64(object record) => Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(record)));

    [Fact]
    public async Task StartAnswersVersionApiListAndDefaultPage()
    {
        Assert.Equal("MStation", await st.Http.GetStringAsync("/Version"));

        var apis = JsonSerializer.Deserialize<List<string>>(await st.Http.GetStringAsync("/ApiList"))!;
        foreach (var api in new[] { "POST:/DB/List:type=Dictionary", "POST:/Tool/Query", "POST:/Test", "POST:/Camera/ListProcesses", "POST:/CruiseTask/Stop",
                                    "POST:/PTZCamera/ControlCodeList", "POST:/PresetPoint/CreateData", "POST:/Sensor/ReadAll", "POST:/LightController/Status",
                                    "POST:/Elevator/List", "POST:/IndividualPan/List" })
            Assert.Contains(api, apis);

        var root = await st.Http.GetAsync("/");
        Assert.Equal(HttpStatusCode.Redirect, root.StatusCode);
        Assert.Equal("default.html", root.Headers.Location?.ToString());
        Assert.Contains("MStation", await st.Http.GetStringAsync("/default.html"));
    }

    [Fact]
    public async Task DBEditsATableAndShowsItThroughItsView()
    {
        var data = Base64(new { id = 99, name = "O'Hara gateway", type_id = 15, ip = "127.0.0.1", port = 9100, settings = new { mode = "client" }, sort = 3, remark = (string?)null });
        Assert.True((await st.Json($"/DB/Append?type=EthernetDevice&data={data}")).GetBoolean());

        var row = (await st.Json("/DB/List?type=EthernetDeviceV")).EnumerateArray().Single(d => d.GetProperty("name").GetString() == "O'Hara gateway");
        var id = row.GetProperty("id").GetInt32();
        Assert.NotEqual(99, id);
        Assert.Equal("RS485_ETH", row.GetProperty("type_code").GetString());
        Assert.Equal("{\"mode\":\"client\"}", row.GetProperty("settings").GetString());

        Assert.True((await st.Json($"/DB/Update?type=EthernetDevice&id={id}&data={Base64(new { port = 9200, remark = "moved", sort = (int?)null })}")).GetBoolean());
        var one = await st.Json($"/DB/QueryOne?type=EthernetDeviceV&id={id}");
        Assert.Equal(9200, one.GetProperty("port").GetInt32());
        Assert.Equal("moved", one.GetProperty("remark").GetString());
        Assert.Equal(JsonValueKind.Null, one.GetProperty("sort").ValueKind);
        Assert.Equal("O'Hara gateway", (await st.Json($"/DB/QueryOne?type=EthernetDevice&id={id}")).GetProperty("name").GetString());

        Assert.True((await st.Json($"/DB/Delete?type=EthernetDevice&id={id}")).GetBoolean());
        Assert.DoesNotContain((await st.Json("/DB/List?type=EthernetDevice")).EnumerateArray(), d => d.GetProperty("id").GetInt32() == id);
        Assert.DoesNotContain((await st.Json("/DB/List?type=EthernetDeviceV")).EnumerateArray(), d => d.GetProperty("id").GetInt32() == id);
    }

    [Fact]
    public async Task DBListsEveryEntityAndRefusesBadTypesAndData()
    {
        var dictionary = await st.Json("/DB/List?type=DictionaryV");
        Assert.Equal("0001", dictionary[0].GetProperty("full_sort").GetString());
        Assert.Contains(dictionary.EnumerateArray(), d => d.GetProperty("code").GetString() == "Cam_PTZ" && d.GetProperty("p_code").GetString() == "Camera");
        foreach (var type in new[] { "Dictionary", "EthernetDevice", "RS485Device", "RS485DeviceV", "PresetPoint", "PresetPointV", "PresetRoute", "PresetRouteV",
                                     "CruiseTask", "CruiseHistory", "CruiseHistoryV", "Light", "LightButton", "MapElement", "MapElementV" })
            Assert.Equal(JsonValueKind.Array, (await st.Json($"/DB/List?type={type}")).ValueKind);

        Assert.Equal((HttpStatusCode.InternalServerError, "无效的实体类名Bogus"), await st.Call("/DB/List?type=Bogus"));
        Assert.Equal(HttpStatusCode.InternalServerError, (await st.Call("/DB/List?type=" + Uri.EscapeDataString("Light where 1=1"))).status);
        Assert.Equal((HttpStatusCode.InternalServerError, "参数data无效."), await st.Call($"/DB/Append?type=Light&data={Base64(new { })}"));
    }

    [Fact]
    public async Task ToolQueriesExecutesAndReadsTheLog()
    {
        Assert.Equal(2, await st.Execute("insert into tb_light(name, sort) values('tool a', 1), ('tool b', 2)"));
        var rows = await st.Json("/Tool/Query?sql=" + Uri.EscapeDataString("select name from tb_light where name like 'tool%' order by name"));
        Assert.Equal("[[\"name\"],[\"tool a\"],[\"tool b\"]]", rows.GetRawText());

        // a line longer than the writer's buffer lands whole
        var type = "NoSuchType" + new string('X', 7000);
        await st.Call("/DB/List?type=" + type);
        var (status, log) = await st.Call("/Tool/ReadLog?limit=3");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Contains($"无效的实体类名{type}\n", log);
        Assert.True(log.Split('\n').Length <= 4);
    }

    [Fact]
    public async Task TestAnswersAndDebugSendsAFramedMessage()
    {
        Assert.Equal("Test 345", await (await st.Http.PostAsync("/Test", null)).Content.ReadAsStringAsync());

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var accepted = listener.AcceptTcpClientAsync();
        Assert.True((await st.Json($"/Debug?ip=127.0.0.1&port={port}&step=0")).GetBoolean());

        var stream = (await accepted).GetStream();
        var frame = new byte[64];
        int n = 0, read;
        while ((read = await stream.ReadAsync(frame.AsMemory(n))) > 0) n += read;
        var message = Encoding.UTF8.GetBytes("task_begin: tid=5");
        Assert.Equal("7F202204", Convert.ToHexString(frame, 0, 4));
        Assert.Equal(message.Length, frame[4] << 8 | frame[5]);
        Assert.Equal(message, frame[6..(6 + message.Length)]);
        Assert.Equal(Station.Crc16(message), frame[(6 + message.Length)..n]);
        listener.Stop();

        Assert.False((await st.Json($"/Debug?ip=127.0.0.1&port={port}&step=1")).GetBoolean());
    }

    [Fact]
    public async Task CreateDataGivesEachPTZCameraAHundredPoints()
    {
        var before = (await st.Row("select count(*) from tb_preset_point"))[0].GetInt32();
        var a = await st.InsertCamera(Station.FreePort());
        var b = await st.InsertCamera(Station.FreePort());
        await st.Execute($"insert into tb_preset_point(camera_id, point_id, point_name) values({a}, 1, 'old')");

        Assert.Equal(before + 1 + 200, (await st.Json("/PresetPoint/CreateData")).GetInt32());
        var points = (await st.Row($"select count(*), count(distinct point_id), max(point_id), sum(point_name = 'old') from tb_preset_point where camera_id = {a}")).GetRawText();
        Assert.Equal("[100,100,100,0]", points);
        Assert.Equal(100, (await st.Row($"select count(*) from tb_preset_point where camera_id = {b}"))[0].GetInt32());
        Assert.Equal(0, (await st.Json("/PresetPoint/CreateData")).GetInt32());
    }

    [Fact]
    public async Task CruiseTaskListsTheCamerasOfItsRoutesAndTheCallersIP()
    {
        var r1 = await st.Insert("tb_preset_route", "name, camera_id, points, timeout", "'r1', 7, '[]', 10");
        var r2 = await st.Insert("tb_preset_route", "name, camera_id, points, timeout", "'r2', 8, '[]', 10");
        var task = await st.Insert("tb_cruise_task", "name, routes", $"'t', '[{r1}, {r2}]'");
        var bad = await st.Insert("tb_cruise_task", "name, routes", "'bad', '[1) or (1=1]'");

        Assert.Equal("[7,8]", (await st.Json($"/CruiseTask/CameraList?tid={task}")).GetRawText());
        Assert.Equal("[]", (await st.Json($"/CruiseTask/CameraList?tid={bad}")).GetRawText());
        Assert.Equal((HttpStatusCode.OK, "127.0.0.1"), await st.Call("/CruiseTask/GetIP"));
    }

    [Fact]
    public async Task AuthorizerRefusesARemoteCallerWithoutThisHoursToken()
    {
        var passed = 0;
        var authorizer = new Authorizer(_ => { passed++; return Task.CompletedTask; }, Station.Token);
        HttpContext Remote(string path, string? token = null)
        {
            var ctx = new DefaultHttpContext();
            ctx.Connection.RemoteIpAddress = IPAddress.Parse("10.20.30.40");
            ctx.Request.Path = path;
            if (token != null) ctx.Request.Headers["ClientToken"] = token;
            return ctx;
        }

        var refused = await Assert.ThrowsAsync<Exception>(() => authorizer.Invoke(Remote("/DB/List")));
        Assert.Equal("令牌无效，禁止访问受保护的接口。", refused.Message);
        await Assert.ThrowsAsync<Exception>(() => authorizer.Invoke(Remote("/DB/List", "000000000000")));
        Assert.Equal(0, passed);

        var token = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(Station.Token + DateTime.Now.ToString("yyMMddHH"))))[..12];
        await authorizer.Invoke(Remote("/DB/List", token));
        await authorizer.Invoke(Remote("/Tool/ReadLog"));
        Assert.Equal(2, passed);
    }
}
