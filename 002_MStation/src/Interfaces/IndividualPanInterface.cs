/*
 * Loads pan devices from the device view into adaptors and relays tilt-up, tilt-down and stop
 * requests by device id. The constructor calls Reload, which stops and drops the current adaptors,
 * then builds one IdName and one adaptor per row, keeping the listing and the commands in step. A
 * command on an unknown id returns false without contacting any device; otherwise it returns the
 * adaptor's result.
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
  [MStation.Features.API("/IndividualPan", MStation.Features.API.HttpMethod.POST)]
  public class IndividualPanInterface: BaseDataInterface
  {
    private readonly List<IndividualPanAdaptor> adaptors = new List<IndividualPanAdaptor>();
    private readonly List<IdName> pans = new List<IdName>();

    public IndividualPanInterface(IConfigurationSection configure) : base(configure) { 
      // init adaptors
      Reload();
    }

    [API(API.HttpMethod.NONE)]
    public bool Reload()
    {
      // clear adaptors
      adaptors.ForEach(async a => await a.Stop());
      adaptors.Clear();
      // Both lists are cleared before the query so repeated reloads don't duplicate entries.
      pans.Clear();
      // add data
      var lst = dbc.Query<MStation.Entities.EthernetDeviceV>("select id, ip, name, port from vw_ethernet_device where deleted=0 and type_code='Pan' ");
      foreach (var item in lst)
      {
        pans.Add(new IdName(item.id, item.name));
        adaptors.Add(new IndividualPanAdaptor(item.id, item.ip??"", Convert.ToInt32(item.port)));
      }
      return true;
    }

    [API(API.HttpMethod.NONE)]
    public List<IdName> List() => pans;

    [API(API.HttpMethod.NONE), ApiTest("id=2")]
    public async Task<bool> TiltUp(int id) {
      // FirstOrDefault takes the first adaptor with this ID, so if the view yields two rows with
      // one id, the later one is never reached.
      var adpt = adaptors.FirstOrDefault(a => a.ID == id);
      var rst = adpt != null;
      if (rst) rst = await adpt.TiltUp();
      return rst;
    }

    [API(API.HttpMethod.NONE), ApiTest("id=2")]
    public async Task<bool> TiltDown(int id) {
      var adpt = adaptors.FirstOrDefault(a => a.ID == id);
      var rst = adpt != null;
      if (rst) rst = await adpt.TiltDown();
      return rst;
    }

    [API(API.HttpMethod.NONE), ApiTest("id=2")]
    public async Task<bool> Stop(int id) {
      var adpt = adaptors.FirstOrDefault(a => a.ID == id);
      var rst = adpt != null;
      if (rst) rst = await adpt.Stop();
      return rst;
    }

  }
}
