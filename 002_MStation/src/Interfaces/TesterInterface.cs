/*
 * Test endpoints: Test returns a fixed string, and Debug sends one of eight canned cruise-state
 * messages, chosen by step, through a CruiseStateSender to the given address and returns its
 * result.
 */
using MStation.Features;
using Microsoft.AspNetCore.Http;
using MShared.Common;
using Microsoft.Extensions.Primitives;
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using System.Net.Sockets;
using System;
using System.Threading.Tasks;

namespace MStation.Interfaces
{
    /// <summary>
    /// Both methods use NONE, so this class-level POST makes them POST; with no class path their
    /// routes are /Test and /Debug.
    /// </summary>
    [API(API.HttpMethod.POST)]
    public class TesterInterface : BaseInterface
    {
        [API(API.HttpMethod.NONE)]
        public string Test() { return "Test 345"; }

        [API(API.HttpMethod.NONE), ApiTest("ip=192.168.200.104&port=8084&step=0")]
        public async Task<bool> Debug(string ip, int port, int step)
        {
            // step indexes this list, so valid values are 0 to 7 and anything else throws from the
            // list indexer.
            var messages = new List<string>
            {
                $"task_begin: tid={5}",
                $"route_begin: cid={7}, rid={6}", $"route_end: cid={7}, rid={6}",   // 第一个站点开始和结束
                $"route_begin: cid={5}, rid={2}", $"route_end: cid={5}, rid={2}",   // 第二个站点开始和结束
                $"route_begin: cid={7}, rid={7}", $"route_end: cid={7}, rid={7}",   // 第三个站点开始和结束
                $"task_end: tid={5}"
            };
            var sender = new CruiseStateSender(ip, port);
            var ret = await sender.Send(messages[step]);
            sender.Close();
            return ret;
        }
    }
}
