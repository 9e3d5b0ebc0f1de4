/*
 * Runs one cruise task on its own thread. Start stores the task, makes a new run id and, if a TCP
 * probe succeeds, opens a state sender before launching Run. Run walks the task's routes in order.
 * For each route it logs in to the camera once per camera id, reads each preset point's pan, tilt
 * and zoom from the database, and starts video pulling. It then moves the camera to each point,
 * waits there, and stops pulling. Progress builds up in a shared StringBuilder that is written to
 * tb_cruise_history at the end, after which the route recordings are concatenated.
 */
using System.Diagnostics;
using System.Text;
using MShared.Common;
using MStation.LocalData;
using MStation.Interfaces;
using MStation.Entities;
using MStation.Devices;
using System.Text.Json;

namespace MStation.Features
{
  /// <summary>
  /// 巡航任务运行器
  /// </summary>
  public class CruiseTaskRunner
  {
    /// <summary>
    /// Per-point limit in milliseconds on waiting for the camera to reach a preset; TimedOut also
    /// applies the route's own timeout.
    /// </summary>
    private const int GOTO_TIMEOUT = 20000;

    private readonly PTZCameraController cam = new PTZCameraController();
    private readonly SQLiteConnector dbc;
    private readonly DBEntityHelper dbe;
    /// <summary>
    /// Maps a camera id to the camera user id from TryLogin; entries are added on first use and
    /// never removed, so whatever TryLogin returned, negative included, is reused by later routes
    /// and later runs.
    /// </summary>
    private readonly Dictionary<int, int> dictCamUser = new Dictionary<int, int>();
    private CruiseStateSender? sender;
    private CruiseTask? task;
    private Thread? thread;

    /// <summary>
    /// Run id from GetGUID16; it keys the history row and, with the route index, each route's
    /// recording.
    /// </summary>
    private string guid = "";
    /// <summary>
    /// True while idle or after Stop; Start launches only when it is true, and Run sets it back
    /// only after its cleanup.
    /// </summary>
    private bool stoping = true;
    /// <summary>
    /// TickCount taken at the start of the current route, shared by TimedOut and the fixed-camera
    /// wait in EndRouteRecord.
    /// </summary>
    private int startRoute;
    /// <summary>
    /// Run log for one task, cleared in Start and stored in the history row by EndTaskRecord.
    /// </summary>
    private StringBuilder sb = new StringBuilder(1000);

    public CruiseTaskRunner(IConfigurationSection conf)
    {
      // The database file named by the DB setting is resolved next to the executable, and
      // FailIfMissing=false lets SQLite create it if absent.
      var dir = Path.GetDirectoryName(Environment.ProcessPath) ?? "";
      var dsn = $"Data Source={dir}/{conf["DB"]};Pooling=true;FailIfMissing=false;";
      this.dbc = new SQLiteConnector(dsn);
      this.dbe = new DBEntityHelper(dbc);
    }

    /// <summary>
    /// 线程状态
    /// </summary>
    public string ThreadState => thread?.ThreadState.ToString() ?? "";

    /// <summary>
    /// 启动任务
    /// </summary>
    /// <param name="ip">任务状态发送目标IP</param>
    /// <param name="port">任务状态发送目标端口</param>
    public async Task<bool> Start(CruiseTask task, string? ip, int? port)
    {
      // Only an idle runner takes a new task; during an active run the call changes nothing and
      // still returns true.
      if (stoping)
      {
        this.task = task;
        this.guid = GetGUID16();
        sb.Clear();

        // A sender exists only when both ip and port are given and a TCP connect to them succeeds;
        // otherwise Send returns false without sending.
        var available = ip != null && port.HasValue && await Available(ip ?? "", port ?? -1);
        this.sender = available ? new CruiseStateSender(ip ?? "", port ?? -1) : null;

        // Cleared before the thread starts so the first route check in Run sees the task as
        // active.
        this.stoping = false;
        this.thread = new Thread(Run); thread?.Start();
      }

      // True whenever a run is active after the call, including one that was already running.
      return !stoping;
    }

    /// <summary>
    /// 停止任务
    /// </summary>
    public void Stop() => stoping = true;

    private async void Run()
    {
      // 巡航路线
      try
      {
        // Routes is a JSON array of PresetRoute ids; a missing routes string yields an empty
        // array, so only the task begin and end records happen.
        var routes = JsonSerializer.Deserialize<int[]>(this.task?.routes ?? "[]") ?? Array.Empty<int>();
        await Run(routes);
      }
      catch (Exception e) { Logger.Error(this, e); }
      // Sender close and thread release run whether the routes finished or an exception ended
      // them.
      Logger.Info(this, "Run() End, stop thread and close sender.");
      sender?.Close(); sender = null; thread = null;
      // Reset even after an exception, and only after the cleanup, so a later Start can run again
      // and keeps its own sender and thread.
      stoping = true;
    }

    /// <summary>
    /// 执行巡航任务
    /// </summary>
    private async Task Run(int[] routes)
    {
      await BeginTaskRecord(task!.Value);

      for (int i = 0; i < routes.Length; i++)
      {
        // Route timing starts before the route is loaded, so the database lookup and login count
        // against the route timeout.
        startRoute = Environment.TickCount;
        var route = (PresetRoute)dbe.QueryOne("PresetRoute", routes[i])!;
        // Routes run one after another; an exception from any route reaches the catch in the
        // parameterless Run, so EndTaskRecord is skipped for that run.
        await Run(i, route!);
      }

      // The route count given here matches the recording keys guid-0 up to guid-(count-1) made per
      // route.
      await EndTaskRecord(task!.Value, routes.Length);
    }

    /// <summary>
    /// 执行某一路预设巡航
    /// </summary>
    private async Task Run(int index, PresetRoute route)
    {
      int cid = Convert.ToInt32(route.camera_id);  // 摄像机ID
      // A stop requested between routes skips login and yields -1, so the route does no movement
      // but still gets its end record.
      int cuid = this.stoping ? -1 : EnsureLogin(cid); // 摄像机用户ID
      Logger.Info(this, $"Run({index}, route), cid={cid}, stoping={this.stoping}, cuid={cuid}");
      // A negative user id means no usable login: no points are read and pulling is not started,
      // yet EndRouteRecord still stops pulling and sends route_end.
      if (cuid >= 0)
      {
        // 解析获得巡航点信息
        var points = GetPoints(route.camera_id, route.points ?? "[]");
        await BeginRouteRecord(index, route!, cid, cuid, points.Count);

        // Synchronous: moving and dwelling at each point block the current thread.
        Run(cuid, points, Convert.ToInt32(route!.timeout));
      }
      await EndRouteRecord(index, route!, cid, cuid);
    }

    /// <summary>
    /// 执行某一路预设巡航
    /// </summary>
    private void Run(int cuid, List<CruisePointV> points, int timeout)
    {
      // 移动到预置点并驻留
      foreach (var point in points)
      {
        // Each point adds one mark to the log, in point order, whether it succeeded or not.
        bool succeed = GotoPoint(cuid, point, timeout, out var msg);
        EndPointRecord(succeed, msg);
      }
    }

    /// <remarks> 获取GUID16 </remarks>
    private string GetGUID16()
    {
      char[] c = { 'A', 'B', 'C', 'D', 'E', 'F' };
      var p = c[DateTime.Now.Second % 5];
      var q = Convert.ToString(Environment.TickCount, 16).Substring(0, 5);
      // Ten digits of yyMMddHHmm, one letter picked by the current second modulo 5, and the first
      // five hex digits of TickCount give a 16-character id.
      return $"{DateTime.Now.ToString("yyMMddHHmm")}{p}{q}";
    }

    /// <remarks> 任务开始记录 </remarks>
    private async Task BeginTaskRecord(CruiseTask task)
    {
      var msg = $"task_begin: id={task.id}, name={task.name}, routes={task.routes}";
      Logger.Info(this, msg);
      sb.AppendLine(msg);

      // 记录任务开始时间
      var sql = $"insert into tb_cruise_history(guid, task_id) values('{guid}', {task.id})";
      // Creates this run's history row keyed by guid; EndTaskRecord fills in its end time, log and
      // video later.
      dbc.ExecuteNonQuery(sql);

      // 任务开始消息
      await Send($"task_begin: tid={task.id}");
    }

    /// <summary>
    /// 巡航路线开始记录
    /// </summary>
    private async Task BeginRouteRecord(int index, PresetRoute route, int cid, int cuid, int pointCount)
    {
      var msg = $"route_begin: id={route.id}, timeout={route.timeout}, cid={cid}, cuid={cuid}, pointCount={pointCount}";
      Logger.Info(this, msg);
      sb.AppendLine(msg);

      // The recording key is guid plus route index, and StopPulling and StartConcat rely on this
      // same naming.
      var (started, err) = await CameraVideoHelper.Instance.StartPulling($"{guid}-{index}", CameraVideoHelper.GetCameraSetting(dbc, cid), 1, 1);
      Logger.Info(this, $"startPulling={started}, err={err}");

      // 路线开始消息
      await Send($"route_begin: cid={cid}, rid={route.id}");
    }

    /// <summary>
    /// 巡航路线结束记录
    /// </summary>
    private async Task EndRouteRecord(int index, PresetRoute route, int cid, int cuid)
    {
      // A route with no points string counts as a fixed camera, and when it ran its stop is
      // delayed until the route timeout has elapsed. Example: timeout 60 with 12 s already spent
      // gives a 48000 ms sleep. A route that did not run (stop or failed login) does not wait.
      bool fixedCamera = string.IsNullOrEmpty(route.points);
      int waiting = Convert.ToInt32(route.timeout) * 1000 - (Environment.TickCount - startRoute);
      if (fixedCamera && cuid >= 0 && waiting > 0)
      {
        Thread.Sleep(waiting);
      }

      var msg = $"route_end: cid={cid}, rid={route.id}, cuid={cuid}";
      Logger.Info(this, msg);
      sb.AppendLine(msg);

      // Pulling is stopped for every route, including one whose pulling never started.
      var stop = CameraVideoHelper.Instance.StopPulling($"{guid}-{index}", cid, 1, 1);
      Logger.Info(this, $"stopPulling={stop}");

      // 路线结束消息
      await Send($"route_end: cid={cid}, rid={route.id}");
    }

    /// <summary>
    /// 巡航点移动结束记录
    /// </summary>
    private void EndPointRecord(bool succeed, string? msg)
    {
      if (!succeed)
      {
        Logger.Warning(this, msg ?? "");
      }
      // Marks are appended without a newline, so a route's results such as "✓,✗," share a line
      // with the route_end message that follows.
      sb.Append($"{(succeed ? '✓' : '✗')},");
    }

    /// <summary>
    /// 任务结束记录
    /// </summary>
    private async Task EndTaskRecord(CruiseTask task, int count)
    {
      var msg = $"task_end: tid={task.id}";

      // Each stage has its own catch, so a failed history update does not prevent concatenation,
      // and neither prevents the final message.
      try
      {
        Logger.Info(this, msg);
        sb.AppendLine(msg);
        // Single quotes are doubled so this run's log stays a valid SQL string literal.
        var sql = $"update tb_cruise_history set end=datetime(), log='{sb.ToString().Replace("'", "''")}' where guid='{guid}' ";
        dbc.ExecuteNonQuery(sql);
      }
      catch (Exception e) { Logger.Error(this, e); }
      try
      {
        CameraVideoHelper.Instance.StartConcat(this.guid, count);
        // 任务结束消息
        await Send(msg);
      }
      catch (Exception e) { Logger.Error(this, e); }
      // Waits 30 s before stopping concatenation and storing the video name; the run awaits this,
      // so the runner stays busy and Start keeps refusing until it ends.
      await Task.Run(() =>
      {
        Thread.Sleep(30000);
        try
        {
          CameraVideoHelper.Instance.StopConcat(this.guid, count);
          var sql = $"update tb_cruise_history set video='{this.guid}.ts' where guid='{this.guid}' ";
          dbc.ExecuteNonQuery(sql);
        }
        catch (Exception e) { Logger.Error(this, e); }
      });

      // 合片结束消息
      await Send($"concat_end: guid={this.guid}");
    }

    /// <summary>
    /// 测试网络可用性
    /// </summary>
    private async Task<bool> Available(string ip, int port)
    {
      try
      {
        // Only checks that a TCP connection can be opened; any connect failure returns false.
        using var tcp = new System.Net.Sockets.TcpClient();
        await tcp.ConnectAsync(ip, port);
        tcp.Close();
        return true;
      }
      catch { return false; }
    }

    private async Task<bool> Send(string msg)
    {
      // With no sender the result is false and nothing is sent.
      return sender != null && await sender?.Send(msg);
    }

    private bool GotoPoint(int cuid, CruisePointV point, int timeout, out string? msg)
    {
      var beginTime = Environment.TickCount;
      bool starting = cam.PresetGoto(cuid, 1, Convert.ToInt32(point.point), out msg);
      // When the move cannot begin, "unstarted" is appended to the camera's message and the
      // polling loop is skipped.
      msg += starting ? "" : "unstarted";
      // Polls every 20 ms until timeout, arrival or stop; a stop or timeout returns false and the
      // point is marked ✗.
      while (starting && !stoping)
      {
        // 任务超时或到达预置点
        if (TimedOut(beginTime, timeout)) return false;
        // Dwell is capped at 10 s: dwell 3 sleeps 3000 ms, dwell 15 sleeps 10000 ms.
        if (Arrived(cuid, point)) { Dwell(point.dwell, 10); return true; }

        Thread.Sleep(20);
      }
      return false;
    }

    private static void Dwell(int second, int max) => Thread.Sleep(Math.Min(max, second) * 1000);

    /// <summary>
    /// Two limits apply: GOTO_TIMEOUT from this point's start and the route timeout in seconds from
    /// startRoute. Example: a 60 s route with 58 s already spent leaves the next point 2 s, not 20
    /// s.
    /// </summary>
    private bool TimedOut(int beginTime, float timeout)
      => Environment.TickCount - beginTime > GOTO_TIMEOUT
      || Environment.TickCount - startRoute > Convert.ToInt32(timeout * 1000);

    /// <summary>
    /// Arrival requires pan, tilt and zoom to equal the stored preset values exactly.
    /// </summary>
    private bool Arrived(int cuid, CruisePointV p)
      => cam.GetCurrent(cuid, out var pan, out var tilt, out var zoom, out var err)
        && p.pan == pan && p.tilt == tilt && p.zoom == zoom;

    /// <summary>
    /// Invalid JSON is logged and its message added to the run log; the route then has no points.
    /// </summary>
    private CruisePoint[] DeserializeCruisePoint(string points)
    {
      try
      {
        return JsonSerializer.Deserialize<CruisePoint[]>(points) ?? Array.Empty<CruisePoint>();
      }
      catch (Exception e)
      {
        Logger.Error(this, e);
        sb.Append(e.Message);
        return Array.Empty<CruisePoint>();
      }
    }

    // points = [
    //   { "point":901,"dwell":1 },
    //   { "point":902,"dwell":1 },
    //   { "point":903,"dwell":1 },
    //   { "point":904,"dwell":1 }
    // ]
    private List<CruisePointV> GetPoints(long cid, string points)
    {
      // Points whose preset row lookup or data parse throws are logged and left out, so the list
      // can be shorter than the JSON array.
      var li = new List<CruisePointV>();
      var points2 = DeserializeCruisePoint(points);
      foreach (var point in points2)
      {
        try
        {
          var sql = $"select * from tb_preset_point where camera_id={cid} and point_id={point.point}";
          var pp = this.dbc.QueryOne<PresetPoint>(sql);
          var data = JsonSerializer.Deserialize<PTZData>(pp.data ?? "{}");
          li.Add(new CruisePointV(point.point, point.dwell,
                                  Convert.ToInt32(data!.p),
                                  Convert.ToInt32(data.t),
                                  Convert.ToInt32(data.z)));
        }
        catch (Exception e)
        {
          Logger.Error(this, e);
          sb.Append(e.Message);
        }
      }
      return li;
    }

    // 确保已登录
    private int EnsureLogin(int cid)
    {
      if (!dictCamUser.ContainsKey(cid))
      {
        // Login happens once per camera id, so routes sharing a camera share one camera user id.
        dictCamUser[cid] = PTZCameraInterface.TryLogin(dbc, cid, out var err);
      }
      return dictCamUser[cid];
    }

    // { "point":1, "dwell":10 }
    private record struct CruisePoint(int point, int dwell);

    // { "p":-6421, "t":-1098, "z":385 }
    private record struct PTZData(int p, int t, int z);
    /// <summary>
    /// A cruise point joined with its stored pan, tilt and zoom, the values Arrived compares
    /// against.
    /// </summary>
    private record struct CruisePointV(int point, int dwell, int pan, int tilt, int zoom);
  }
}
