/*
 * Drives light controllers: Reload starts one adaptor per matching device, keyed by id, and each
 * adaptor's ReceivedData serves as its current state. Status passes those states to
 * JSLightEvaluator and evaluates every Light definition's judgement against them. Command looks up
 * a LightButton, pairs its devices with its four-character codes, turns each code into per-channel
 * frames and sends them through the keyed adaptor.
 */
using System;
using System.Text.Json;
using System.Collections.Generic;

using Microsoft.Extensions.Configuration;

using MShared.Common;

using MStation.Devices;
using MStation.Features;
using MStation.Entities;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Linq;

namespace MStation.Interfaces
{
  [MStation.Features.API("/LightController", MStation.Features.API.HttpMethod.POST)]
  public class LightInterface: BaseDataInterface, IReloadable
  {
    private readonly DBEntityHelper? dbe;
    private readonly Dictionary<int, DAM0404DAdaptor> adaptors = new Dictionary<int, DAM0404DAdaptor>();

    public LightInterface(IConfigurationSection configure) : base(configure) { 
      // init adaptors
      Reload();
      // db entity helper
      if (dbe == null) dbe = new DBEntityHelper(dbc);
    }

    [API(API.HttpMethod.NONE)]
    public bool Reload()
    {
      // clear adaptors
      adaptors.Values.ToList().ForEach(a => a.Stop());
      adaptors.Clear();
      // add data
      var lst = dbc.Query<NetDevice>(@"select ed.id, ed.name, ed.ip, ed.port from vw_ethernet_device ed where ed.deleted=0 and type_code='JY_DAM0404D' order by sort");
      // A repeated id overwrites the earlier adaptor, so each id keeps only the last row's
      // adaptor.
      lst.ForEach(d => adaptors[d.id] = new DAM0404DAdaptor(d.id, d.ip, d.port));
      // start adaptors
      adaptors.Values.ToList().ForEach(a => a.Start());
      return true;
    }

    [API(API.HttpMethod.NONE)]
    public List<LightStatus> Status() {
      // 获取控制码列表
      var codes = new List<LightCommandCode>();
      adaptors.Values.ToList().ForEach(a => codes.Add(new LightCommandCode(a.id, a.ReceivedData)));
      // 获取灯光实时状态
      return adaptors.Count==0 ? (new List<LightStatus>()) : GetLightStatus(codes);
    }

    [API(API.HttpMethod.NONE)]
    public async Task<bool> Command(int id) {
      LightButton lb = (LightButton)dbe!.QueryOne("LightButton", id)!;
      var codes = GetCommandCode(lb.devices, lb.instruction??"");
      // 执行命令
      int count = 0;
      // Every code is sent even after a failure; the result is true when at least one code
      // succeeded.
      foreach (var c in codes) count += (await SendInstruction(c.id, c.code))?1:0;
      return count > 0;
    }

    private List<LightCommandCode> GetCommandCode(string devices, string instruction) {
      var lst = new List<LightCommandCode>();
      var dev = devices.Split(',');
      var ins = instruction.Split(',');
      // Pairs entries by position and drops extras: devices "3,5" with instruction
      // "K***,G*K*,KKKK" yields (3,"K***") and (5,"G*K*"). A non-numeric device entry makes
      // int.Parse throw.
      var n = Math.Min(dev.Length, ins.Length);
      for (int i=0; i<n; i++) {
        lst.Add(new LightCommandCode(int.Parse(dev[i]), ins[i]));
      }
      return lst;
    }

    private List<LightStatus> GetLightStatus(List<LightCommandCode> codes) {
      var lst = new List<LightStatus>();
      // 灯光定义
      List<Light>? lights = (dbe?.List("Light") as List<object>)?.Cast<Light>().ToList();
      // 灯光状态计算器
      var evaluator = new JSLightEvaluator(codes);
      lights?.ForEach(l => {
        lst.Add(new LightStatus(l.id, evaluator.Evaluate(l.judgement)));
      });
      return lst;
    }

    private async Task<bool> SendInstruction(int id, string code) {
      // A code must be exactly four of K, G, * or - and name a known adaptor; anything else is
      // logged and returns false.
      var valid = new Regex("^[KG\\*-]{4}$").IsMatch(code) && adaptors.ContainsKey(id);
      if (valid)  {
        // 生成待发送的实际指令
        var lst = code.Contains('-') ? GetInstructionList(code, adaptors[id].ReceivedData) : GetInstructionList(code);
        var rst = lst.Count > 0;
        if (rst) rst = await SendInstruction(id, lst);
        return rst;
      } else {
        Logger.Warning(this, $"无效的控制码 ${code}");
        return false;
      }
    }

    private async Task<bool> SendInstruction(int did, List<string> instructions) {
      int succeed = 0;
      foreach (string hex in instructions)
      {
        succeed += await adaptors[did].Send(hex)?1:0;
      }
      return succeed>0;
    }

    private List<string> GetInstructionList(string code, string? state = null) {
      var lst = new List<string>();
      for (var i=0; i<code.Length; i++) {
        if (code[i] == '*') continue;
        // Example: code "K*-G" with state "GGKK" gives channel 0 on, skips channel 1, channel 2
        // off because state[2] is 'K', and channel 3 off: three frames.
        var on = (code[i]=='K') || (code[i]=='-' && state?[i]=='G');
        lst.Add(GetOneInstruction(i, on));
      }
      return lst;
    }

    private string GetOneInstruction(int path, bool on) {
      // The template's byte 3 takes the channel index, byte 4 takes 0xFF for on or 0 for off, and
      // bytes 6 and 7 take the CRC16 of the first six bytes, high byte first.
      var bytes = HexHelper.Hex2Bytes("FE0500000000FFFF");
      bytes[3] = Convert.ToByte(path & 0xff);
      bytes[4] = Convert.ToByte(on ? 0xff : 0);
      var crc = HexHelper.CRC16(bytes, 0, 6);
      bytes[6] = Convert.ToByte((crc>>8) & 0xff);
      bytes[7] = Convert.ToByte(crc & 0xff);
      return HexHelper.Bytes2Hex(bytes, 0, bytes.Length);
    }
  }
}
