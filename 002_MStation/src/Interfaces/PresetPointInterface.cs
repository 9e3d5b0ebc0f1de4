/*
 * Seeds preset points for Cam_PTZ devices: every non-deleted one with fewer than 100 non-deleted
 * points has its rows deleted and points 1 to 100 inserted in one statement. Cameras already at
 * 100 or more are left alone.
 */
using System;
using System.Text.Json;

using Microsoft.Extensions.Configuration;

using MShared;
using MShared.Common;

using MStation.Features;
using MStation.Entities;

namespace MStation.Interfaces
{
  [MStation.Features.API("/PresetPoint", MStation.Features.API.HttpMethod.POST)]
  public class PresetPointInterface: BaseDataInterface
  {
    public PresetPointInterface(IConfigurationSection conf) : base(conf){

    }

    [API(API.HttpMethod.NONE)]
    public int CreateData() {
      var lst = dbc.Query<PointCount>(@"select e.id cid, (select count(p.id) from tb_preset_point p where p.camera_id = e.id and p.deleted=0) cnt 
  from vw_ethernet_device e 
  where e.type_code='Cam_PTZ' and e.deleted=0 
  order by e.sort");
      // Sums rows deleted and inserted; a camera whose statements throw is logged and skipped,
      // keeping whatever it already added.
      int affected = 0;
      lst.FindAll(c => c.cnt < 100).ForEach(c => {
        try {
          // Removes rows flagged deleted too, not only the counted ones.
          affected += dbc.ExecuteNonQuery($"delete from tb_preset_point where camera_id={c.cid}");
          var sql = $"insert into tb_preset_point(camera_id, point_id, point_name) select {c.cid}, 1, '预置点1'";
          for (int i=2; i<=100; i++) {
            sql += $" union all select {c.cid}, {i}, '预置点{i}' ";
          }
          affected += dbc.ExecuteNonQuery(sql);
        } catch (Exception ex) {
          Logger.Error(this, ex);
        }
      });
      return affected;
    }

    private record struct PointCount (long cid, long cnt) 
    {}
  }
}
