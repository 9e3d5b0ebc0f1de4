/*
 * Tests the UDP devices by binding loopback UdpClients on the ports a gateway, relay board,
 * elevator or pan head would use, and checking the exact frames the station sends and how it reads
 * replies. Sensors get Modbus read replies whose values must show up in /Sensor/ReadAll. The relay
 * board answers coil reads, so light states and button commands can be checked. Elevator and pan
 * commands are compared with Pelco-D frames built as in ElevatorAdaptor.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

namespace MStation.Tests;

public class DeviceTests : IClassFixture<Station>
{
    private readonly Station st;

    public DeviceTests(Station station) { st = station; }

    /// <summary>
    /// Port 0 binds a free loopback port, which PortOf reads back when the device row is inserted.
    /// </summary>
    private static UdpClient Endpoint() => new(new IPEndPoint(IPAddress.Loopback, 0));

    private static int PortOf(UdpClient udp) => ((IPEndPoint)udp.Client.LocalEndPoint!).Port;

    private static async Task<UdpReceiveResult> Receive(UdpClient udp)
    {
        // Each receive gives up after 10 seconds, so a frame that never comes fails the test
        // instead of hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        return await udp.ReceiveAsync(timeout.Token);
    }

    private static async Task<string> ReceiveHex(UdpClient udp) => Convert.ToHexString((await Receive(udp)).Buffer);

    private static Task Send(UdpClient udp, string hex, IPEndPoint to)
    {
        var bytes = Convert.FromHexString(hex);
        return udp.SendAsync(bytes, bytes.Length, to);
    }

    [Fact]
    public async Task SensorReadingsComeFromTheGatewaysReplies()
    {
        using var gateway = Endpoint();
        var local = Station.FreePort();
        var gid = await st.Insert("tb_ethernet_device", "name, type_id, ip, port, settings", $"'gw', 15, '127.0.0.1', {PortOf(gateway)}, '{{\"mode\":\"client\",\"ip\":\"127.0.0.1\",\"ports\":[{local}]}}'");
        await st.Insert("tb_rs485_device", "name, address, type_id, ethernet_device_id, interval", $"'th', 1, 8, {gid}, 100");
        await st.Insert("tb_rs485_device", "name, address, type_id, ethernet_device_id, interval", $"'co2', 6, 9, {gid}, 100");
        // a CO sensor that never replies
        await st.Insert("tb_rs485_device", "name, address, type_id, ethernet_device_id, interval", $"'co', 7, 10, {gid}, 100");
        Assert.True((await st.Json("/Sensor/Reload")).GetBoolean());

        // each sensor answers its first query only, so a reply that ends the buffer must be read at once
        var queries = new HashSet<string>();
        while (queries.Count < 2)
        {
            var query = await Receive(gateway);
            var hex = Convert.ToHexString(query.Buffer);
            // Address 07 is the CO sensor, which stays silent. A repeated query is skipped too, so
            // each sensor is answered once.
            if (hex.StartsWith("07") || !queries.Add(hex)) continue;
            // 01030401C800EB carries registers 01C8 and 00EB, that is 456 and 235, read as
            // humidity 45.6 and temperature 23.5. 0603020200 carries 0200, co2 512.
            var reply = hex.StartsWith("01") ? "01030401C800EB" : "0603020200";
            // Queries must come from the local port named in the gateway's settings.
            Assert.Equal(local, query.RemoteEndPoint.Port);
            await Send(gateway, Station.WithCrc(reply), query.RemoteEndPoint);
        }
        // Address 1 reads two registers from 0, and address 6 reads one register at 2.
        Assert.Equal(new[] { Station.WithCrc("010300000002"), Station.WithCrc("060300020001") }.Order(), queries.Order());

        var all = await Station.Poll(() => st.Call("/Sensor/ReadAll"), r => r.status == HttpStatusCode.OK && r.body.Contains("co2"));
        var reading = JsonDocument.Parse(all.body).RootElement.EnumerateArray().Single(r => r.GetProperty("id").GetInt32() == gid);
        Assert.Equal("{\"humidity\":45.6,\"temperature\":23.5,\"co2\":512}", reading.GetProperty("values").GetRawText());
        var times = reading.GetProperty("times").GetString()!;
        // CO was never read, so its time is the DateTime minimum, 0001-01-01 00:00:00.000.
        Assert.Matches($@"^WS={DateTime.Now:yyyy-MM-dd} [\d:.]+&CO2={DateTime.Now:yyyy-MM-dd} [\d:.]+&CO=0001-01-01 00:00:00\.000$", times);

        // the due sensors are queried one after another, about 100 ms apart
        while (gateway.Available > 0) await Receive(gateway);
        var arrivals = new List<long>();
        // Seven arrivals give six gaps, and at most one of them may be under 50 ms.
        for (var clock = System.Diagnostics.Stopwatch.StartNew(); arrivals.Count < 7; arrivals.Add(clock.ElapsedMilliseconds)) await Receive(gateway);
        var gaps = arrivals.Zip(arrivals.Skip(1), (a, b) => b - a).ToList();
        Assert.True(gaps.Count(g => g < 50) <= 1, string.Join(", ", gaps));

        // An unknown id is refused. A lower-case hex frame is accepted and arrives as the same
        // bytes.
        Assert.False((await st.Json("/Sensor/Send?id=9999&hex=010300000002C40B")).GetBoolean());
        var frame = Station.WithCrc("010300000001");
        Assert.True((await st.Json($"/Sensor/Send?id={gid}&hex={frame.ToLower()}")).GetBoolean());
        Assert.Equal(frame, await Station.Poll(() => ReceiveHex(gateway), h => h == frame));
    }

    [Fact]
    public async Task LightsFollowTheRelayStatesAndButtonsSwitchThem()
    {
        using var board = Endpoint();
        var did = await st.Insert("tb_ethernet_device", "name, type_id, ip, port", $"'relay', 4, '127.0.0.1', {PortOf(board)}");
        // The doubled quotes are SQL escapes, so the stored judgement is d[did][0] == 'K'.
        var on = await st.Insert("tb_light", "name, judgement", $"'on', 'd[{did}][0] == ''K'''");
        var off = await st.Insert("tb_light", "name, judgement", $"'off', 'd[{did}][1] == ''K'''");
        // d[did].nothing is undefined, so reading .at from it throws, and JSLightEvaluator gives
        // '?'.
        var broken = await st.Insert("tb_light", "name, judgement", $"'broken', 'd[{did}].nothing.at.all'");
        var both = await st.Insert("tb_light_button", "name, devices, instruction", $"'both', '{did}', 'KG**'");
        var toggle = await st.Insert("tb_light_button", "name, devices, instruction", $"'toggle', '{did}', '-*-*'");
        var invalid = await st.Insert("tb_light_button", "name, devices, instruction", $"'invalid', '{did}', 'KX'");
        Assert.True((await st.Json("/LightController/Reload")).GetBoolean());

        // the board: relay 0 and 3 on; answers each read of the coils and records the rest
        var frames = new List<string>();
        using var stop = new CancellationTokenSource();
        var boardTask = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                var r = await board.ReceiveAsync(stop.Token);
                var hex = Convert.ToHexString(r.Buffer);
                // FE010109 is a read-coils reply with state byte 09, binary 1001, so
                // DAM0404DAdaptor reads the relays as KGGK.
                if (hex == Station.WithCrc("FE0100000004")) await Send(board, Station.WithCrc("FE010109"), r.RemoteEndPoint);
                else lock (frames) frames.Add(hex);
            }
        });

        // Status is polled until the on light shows K, which means a board reply has been parsed.
        var status = await Station.Poll(() => st.Json("/LightController/Status"), s => s.GetRawText().Contains($"{{\"id\":{on},\"status\":\"K\"}}"));
        string Of(int id) => status.EnumerateArray().Single(l => l.GetProperty("id").GetInt32() == id).GetProperty("status").GetString()!;
        Assert.Equal("K", Of(on));
        Assert.Equal("G", Of(off));
        Assert.Equal("?", Of(broken));

        Assert.True((await st.Json($"/LightController/Command?id={both}")).GetBoolean());
        Assert.True((await st.Json($"/LightController/Command?id={toggle}")).GetBoolean());
        Assert.False((await st.Json($"/LightController/Command?id={invalid}")).GetBoolean());
        await Station.Poll(() => Task.FromResult(frames.Count), n => n >= 4);
        stop.Cancel();
        // KG** switches coil 0 on and coil 1 off with FE05 writes, FF00 for on and 0000 for off,
        // and leaves the starred relays alone. -*-* flips relay 0 from K to off and relay 2 from G
        // to on. The list must hold only these four frames, none from KX.
        Assert.Equal(new[] { "FE050000FF00", "FE0500010000", "FE0500000000", "FE050002FF00" }.Select(Station.WithCrc), frames);
    }

    [Fact]
    public async Task ElevatorCommandsSendPelcoFrames()
    {
        using var lift = Endpoint();
        var id = await st.Insert("tb_ethernet_device", "name, type_id, ip, port, settings", $"'lift', 5, '127.0.0.1', {PortOf(lift)}, '{{\"no\":3}}'");
        Assert.True((await st.Json("/Elevator/Reload")).GetBoolean());
        Assert.Contains((await st.Json("/Elevator/List")).EnumerateArray(), e => e.GetProperty("id").GetInt32() == id && e.GetProperty("name").GetString() == "lift");

        Assert.True((await st.Json($"/Elevator/Ascend?id={id}")).GetBoolean());
        // Address 03 comes from the settings' no, and the checksum is 03+00+08+00+3F = 4A.
        Assert.Equal("FF030008003F4A", await ReceiveHex(lift));
        Assert.True((await st.Json($"/Elevator/Descend?id={id}")).GetBoolean());
        // The checksum is 03+10+3F = 52.
        Assert.Equal("FF030010003F52", await ReceiveHex(lift));
        Assert.True((await st.Json($"/Elevator/Stop?id={id}")).GetBoolean());
        // Stop zeroes the command and the speed, so the checksum is just the address, 03.
        Assert.Equal("FF030000000003", await ReceiveHex(lift));
        Assert.False((await st.Json("/Elevator/Ascend?id=9999")).GetBoolean());
    }

    [Fact]
    public async Task PanCommandsSendPelcoFrames()
    {
        using var pan = Endpoint();
        var id = await st.Insert("tb_ethernet_device", "name, type_id, ip, port", $"'pan', 6, '127.0.0.1', {PortOf(pan)}");
        Assert.True((await st.Json("/IndividualPan/Reload")).GetBoolean());
        Assert.Contains((await st.Json("/IndividualPan/List")).EnumerateArray(), e => e.GetProperty("id").GetInt32() == id);

        Assert.True((await st.Json($"/IndividualPan/TiltUp?id={id}")).GetBoolean());
        // IndividualPanAdaptor uses address 1, so the checksum is 01+08+3F = 48.
        Assert.Equal("FF010008003F48", await ReceiveHex(pan));
        Assert.True((await st.Json($"/IndividualPan/TiltDown?id={id}")).GetBoolean());
        Assert.Equal("FF010010003F50", await ReceiveHex(pan));
        Assert.True((await st.Json($"/IndividualPan/Stop?id={id}")).GetBoolean());
        // With the command and speed zeroed, the checksum equals the address, 01.
        Assert.Equal("FF010000000001", await ReceiveHex(pan));
        Assert.False((await st.Json("/IndividualPan/TiltUp?id=9999")).GetBoolean());
    }
}
