/*
 * Maps elevator rows from the device view to adaptors and forwards ascend, descend and stop
 * requests to the adaptor whose ID matches the given id. Reload, run once by the constructor,
 * rebuilds both lists together, so each IdName in the listing has an adaptor built from the same
 * row. A command returns false when no adaptor has the id; otherwise it returns the adaptor's own
 * result.
 */
using System;
using System.Text.Json;
using System.Collections.Generic;

using Microsoft.Extensions.Configuration;

using MShared.Common;

using MStation.Devices;
using MStation.Features;
using System.Threading.Tasks;
using System.Linq;

namespace MStation.Interfaces
{
  [MStation.Features.API("/Elevator", MStation.Features.API.HttpMethod.POST)]
  public class ElevatorInterface: BaseDataInterface, IReloadable
  {
    /// <summary>
    /// Adaptors and elevators are filled in the same loop; clearing or filling one without the
    /// other would let List offer ids that commands can't reach.
    /// </summary>
    private readonly List<ElevatorAdaptor> adaptors = new List<ElevatorAdaptor>();
    private readonly List<IdName> elevators = new List<IdName>();

    public ElevatorInterface(IConfigurationSection configure) : base(configure) { 
      // init adaptors
      Reload();
    }

    [API(API.HttpMethod.NONE)]
    public bool Reload()
    {
      // clear adaptors
      adaptors.ForEach(async a => await a.Stop());
      adaptors.Clear();
      elevators.Clear();
      // add data
      var lst = dbc.Query<MStation.Entities.EthernetDeviceV>("select id, name, ip, port, settings from vw_ethernet_device where deleted=0 and type_code='Elevator'");
      foreach (var item in lst)
      {
        elevators.Add(new IdName(item.id, item.name));
        // A null settings column becomes "{}", so s.no falls to 0; a missing ip becomes "" and a
        // missing port 0.
        var s = JsonSerializer.Deserialize<Setting>(item.settings ?? "{}");
        adaptors.Add(new ElevatorAdaptor(item.id, item.ip??"", item.port??0, s.no));
      }
      return true;
    }

    [API(API.HttpMethod.NONE)]
    public List<IdName> List() => elevators;

    private record struct Setting (long id, int no)
    {}

    [API(API.HttpMethod.NONE), ApiTest("id=1")]
    public async Task<bool> Ascend(int id) {
      var adpt = adaptors.FirstOrDefault(a => a.ID == id);
      var rst = adpt != null;
      if (rst) rst = await adpt.Ascend();
      return rst;
    }

    [API(API.HttpMethod.NONE), ApiTest("id=1")]
    public async Task<bool> Descend(int id) {
      var adpt = adaptors.FirstOrDefault(a => a.ID == id);
      var rst = adpt != null;
      if (rst) rst = await adpt.Descend();
      return rst;
    }

    [API(API.HttpMethod.NONE), ApiTest("id=1")]
    public async Task<bool> Stop(int id) {
      var adpt = adaptors.FirstOrDefault(a => a.ID == id);
      var rst = adpt != null;
      if (rst) rst = await adpt.Stop();
      return rst;
    }
  }
}
