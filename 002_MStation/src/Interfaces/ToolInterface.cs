/*
 * Publishes BaseDataInterface's database connection and the logger as POST routes under /Tool:
 * Query and Execute pass a SQL string to dbc, and ReadLog returns Logger.Read output for the given
 * limit.
 */
using Microsoft.Extensions.Configuration;
using MStation.Features;
using MShared.Common;

namespace MStation.Interfaces
{

    [API("/Tool", API.HttpMethod.POST)]
    public class ToolInterface : BaseDataInterface
    {
        public ToolInterface(IConfigurationSection conf) : base(conf)
        {
        }

        [API(API.HttpMethod.NONE)]
        public object Query(string sql)
        {
            return dbc.Query(sql);
        }

        [API(API.HttpMethod.NONE)]
        public int Execute(string sql)
        {
            return dbc.ExecuteNonQuery(sql);
        }

        [API(API.HttpMethod.NONE)]
        public string ReadLog(int limit)
        {
            return Logger.Read(limit);
        }
    }
}
