/*
 * Cruise task endpoints under /CruiseTask run or stop tasks through the one CruiseTaskRunner owned
 * by this instance. They also list the camera ids of a task's routes and report a caller's IP.
 * Tasks are loaded by id through DBEntityHelper and cast to CruiseTask.
 */
using MShared.Common;
using MStation.Entities;
using MStation.Features;
using MStation.LocalData;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using System.Text.RegularExpressions;

namespace MStation.Interfaces;

[API("/CruiseTask", API.HttpMethod.POST)]
public class CruiseTaskInterface : BaseDataInterface
{
    readonly DBEntityHelper dbe;
    readonly CruiseTaskRunner runner;

    public CruiseTaskInterface(IConfigurationSection conf) : base(conf)
    {
        dbe = new DBEntityHelper(dbc);
        runner = new CruiseTaskRunner(conf);
    }

    [API(API.HttpMethod.NONE), ApiTest("tid=1&feedback=false")]
    public async Task<bool> Run(HttpRequest req, int tid, bool? feedback)
    {
        CruiseTask task = (CruiseTask)dbe.QueryOne("CruiseTask", tid)!;
        // Feedback needs both the ManagerTcpListenerPort setting and the caller's IP; a false or
        // missing flag leaves both null.
        var port = feedback == true ? (int?)int.Parse(conf["ManagerTcpListenerPort"]) : null;
        var ip = feedback == true ? GetIP(req) : null;

        Logger.Info(this, $"Run(), tid={tid}, sync={(feedback == true ? $"{ip}:{port}" : "")}");
        if (!await runner.Start(task, ip, port)){ throw new Exception(runner.ThreadState); }
        return true;
    }

    [API(API.HttpMethod.NONE)]
    public bool Stop()
    {
        runner.Stop();
        return true;
    }

    [API(API.HttpMethod.NONE), ApiTest("tid=1")]
    public List<int> CameraList(int tid)
    {
        CruiseTask task = (CruiseTask)dbe.QueryOne("CruiseTask", tid)!;
        string routes = (task.routes?.Trim() ?? "");
        // Drops the first and last characters, so a routes value "[3, 5]" becomes "3, 5".
        var temp = routes.Length >= 2 ? routes.Substring(1, routes.Length - 2) : "";

        // Only digits, whitespace and commas pass here, and that text goes straight into the IN
        // list.
        if (temp != "" && Regex.IsMatch(temp, @"^[\d\s,]+$"))
        {
            var sql = $"select camera_id from tb_preset_route where id in ({temp}) and deleted=0";
            var result = dbc.Query(sql);
            var lst = new List<int>();
            // Skip(1) drops the column-name row that Query puts first.
            result.Skip(1).ToList().ForEach(r => lst.Add(Convert.ToInt32(r[0])));
            return lst;
        }
        return new List<int>();
    }

    [API(API.HttpMethod.NONE)]
    public string GetIP(HttpRequest req)
    {
        string? ip1 = req.HttpContext.Connection.RemoteIpAddress?.MapToIPv4().ToString();
        string? ip2 = req.Headers.ContainsKey("X-Forwarded-For") ? req.Headers["X-Forwarded-For"].ToString() : null;
        string? ip3 = req.Headers.ContainsKey("X-Real-IP") ? req.Headers["X-Real-IP"].ToString() : null;
        // The socket address, mapped to IPv4, wins; the forwarding headers are used only when it
        // is null.
        return (ip1 ?? ip2 ?? ip3);
    }
}
