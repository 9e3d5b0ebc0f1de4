/*
 * Generic record endpoints under /DB list, fetch, update, append and delete entities of the type
 * named in the request. Each is a one-line pass-through to a DBEntityHelper built over this
 * instance's SQLite connector. Any checking of type, id or data, and the meaning of the returned
 * values, lie in that helper.
 */
using MStation.Entities;
using MStation.Features;
using MStation.LocalData;
using Microsoft.Extensions.Configuration;

namespace MStation.Interfaces;

[API("/DB", API.HttpMethod.POST)]
public class DBInterface : BaseDataInterface
{
    readonly DBEntityHelper dbe;
    /// <summary>
    /// The helper is created once per interface instance and shares the inherited connector.
    /// </summary>
    public DBInterface(IConfigurationSection conf) : base(conf) { dbe = new DBEntityHelper(dbc); }

    [API(API.HttpMethod.NONE), ApiTest("type=Dictionary")]
    public object? List(string type) => dbe.List(type);

    [API(API.HttpMethod.NONE), ApiTest("type=Dictionary&id=22")]
    public object? QueryOne(string type, int id) => dbe.QueryOne(type, id);

    /// <summary>
    /// data is handed to the helper as the raw string, and Update takes the target id separately
    /// from it.
    /// </summary>
    [API(API.HttpMethod.NONE), ApiTest("type=Dictionary&id=8&data=eyJpZCI6OCwibmFtZSI6Ilx1NzA2Rlx1NjNBNzIzMiIsInR5cGVfaWQiOjksImlwIjoiMTkyLjE2OC4zMy4yMzIiLCJwb3J0IjoxMDAwMCwic29ydCI6OCwic2V0dGluZ3MiOiJKWSIsImRlbGV0ZWQiOjAsInR5cGVfbmFtZSI6IkRBTVx1NTZEQlx1OERFRlx1N0VFN1x1NzUzNVx1NTY2OCIsInR5cGVfY29kZSI6IkpZX0RBTTA0MDREIiwicGFyZW50X3R5cGVfbmFtZSI6Ilx1N0VFN1x1NzUzNVx1NTY2OCIsInBhcmVudF90eXBlX2NvZGUiOiJFbGVjdHJpY1JlbGF5In0=")]
    public bool Update(string type, int id, string data) => dbe.Update(type, id, data);

    [API(API.HttpMethod.NONE), ApiTest("type=Dictionary&data=eyJpZCI6OCwibmFtZSI6Ilx1NzA2Rlx1NjNBNzIzMiIsInR5cGVfaWQiOjksImlwIjoiMTkyLjE2OC4zMy4yMzIiLCJwb3J0IjoxMDAwMCwic29ydCI6OCwic2V0dGluZ3MiOiJKWSIsImRlbGV0ZWQiOjAsInR5cGVfbmFtZSI6IkRBTVx1NTZEQlx1OERFRlx1N0VFN1x1NzUzNVx1NTY2OCIsInR5cGVfY29kZSI6IkpZX0RBTTA0MDREIiwicGFyZW50X3R5cGVfbmFtZSI6Ilx1N0VFN1x1NzUzNVx1NTY2OCIsInBhcmVudF90eXBlX2NvZGUiOiJFbGVjdHJpY1JlbGF5In0=")]
    public bool Append(string type, string data) => dbe.Append(type, data);

    [API(API.HttpMethod.NONE), ApiTest("type=Dictionary&id=23")]
    public bool Delete(string type, int id) => dbe.Delete(type, id);
}
