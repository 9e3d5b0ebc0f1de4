/*
 * ASP.NET Core middleware that passes a request to the next delegate when it comes from loopback,
 * its path begins with a listed prefix, or its ClientToken header matches an hourly hash of the
 * configured token; otherwise it throws instead of calling next.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using MShared.Common;

namespace MStation.Features
{
    public class Authorizer
    {
        private const string ALLOWED = "/tool.html,/default.html,/Version,/Test,/Tool/ReadLog,/Tool/Query";
        private readonly RequestDelegate next;

        private readonly string token;

        public Authorizer(RequestDelegate next, string token)
        {
            this.next = next;
            this.token = token;
        }

        public async Task Invoke(HttpContext ctx)
        {
            var remote = ctx.Connection.RemoteIpAddress;
            var local = remote != null && IPAddress.IsLoopback(remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4() : remote);
            // A prefix match, so each entry also admits any longer path that starts with it.
            var allowed = ALLOWED.Split(',').ToList().Any(n => ctx.Request.Path.Value?.StartsWith(n) ?? false);

            if (!local && !allowed)
            {
                var clientToken = ctx.Request.Headers.ContainsKey("ClientToken") ? ctx.Request.Headers["ClientToken"].ToString() : null;
                var authorized = !string.IsNullOrEmpty(clientToken) && CompareToken(clientToken);
                if (!authorized) throw new Exception("令牌无效，禁止访问受保护的接口。");
            }
            await next.Invoke(ctx);
        }

        private bool CompareToken(string clientToken)
        {
            // The header must equal the first 12 characters of the hash of token plus the
            // local-time yyMMddHH stamp for this hour or the previous one, so at 14:30 a value
            // built in hour 14 or hour 13 passes.
            var t0 = token + DateTime.Now.ToString("yyMMddHH");
            var t1 = token + DateTime.Now.AddHours(-1).ToString("yyMMddHH");

            var MD5_0 = Security.MD5Hash(t0).Substring(0, 12);
            var MD5_1 = Security.MD5Hash(t1).Substring(0, 12);

            return clientToken == MD5_0 || clientToken == MD5_1;
        }
    }
}
