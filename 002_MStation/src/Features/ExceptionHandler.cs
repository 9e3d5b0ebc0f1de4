/*
 * Builds the delegate for ASP.NET Core's exception handler: every request reaching it gets status
 * 500 with the exception message as plain text, and the path plus message are logged under the
 * inner exception's source, else the outer one.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using MShared.Common;

namespace MStation.Features
{
  public class ExceptionHandler
  {
    public static Action<IApplicationBuilder> Handle { get => (op) => op.Run(async ctx =>
    {
      ctx.Response.StatusCode = 500;
      ctx.Response.ContentType = "text/plain";
      var ex = ctx.Features.Get<IExceptionHandlerPathFeature>()?.Error ??
               ctx.Features.Get<IExceptionHandlerFeature>()?.Error;
      var msg = ex?.Message ?? "";
      var src = ex?.InnerException?.Source ?? ex?.Source ?? "?";
      Logger.Error(src, ctx.Request.Path.Value + " " + msg);
      await ctx.Response.WriteAsync(msg).ConfigureAwait(continueOnCapturedContext: false);
    }); }
  }
}
