/*
 * Entry point that reads UserSettings from appsettings.json beside the executable, adds the web
 * directory to it and hands it to CameraVideoHelper. It then maps the version route, the interface
 * endpoints, static files, a root redirect and the token middleware before running the host.
 */
using MStation.Natives;
using MStation.Common;
using MShared.Common;
using MStation.Features;

class Program
{
    static void Main(string[] args)
    {
        // Makes code-page encodings beyond the .NET defaults available to Encoding.GetEncoding.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

        var builder = WebApplication.CreateBuilder(args);
        WebApplication app = builder.Build();

        string binDir = Path.GetDirectoryName(Environment.ProcessPath) ?? "";
        // In Production the site root is wwwroot beside the executable's folder, so a binary in
        // /app/bin serves /app/wwwroot.
        string webDir = app.Environment.EnvironmentName == "Production" ? Path.GetDirectoryName(binDir) + "/wwwroot" : Path.Combine(app.Environment.ContentRootPath, app.Environment.WebRootPath);

        //读配置
        var config = new ConfigurationBuilder()
            .SetBasePath(binDir)
            .AddJsonFile("appsettings.json")
            .Build();
        var conf = config.GetSection("UserSettings");
        conf["webDir"] = webDir;

        CameraVideoHelper.Instance.LoadSetting(conf);

        app.UseExceptionHandler(ExceptionHandler.Handle);

        Logger.Info(app, $" ==== {config["name"]} starting at [{config["urls"]}] ==== ");
        Logger.Info(app, "binDir: " + binDir);
        Logger.Info(app, "webDir: " + webDir);

        app.MapGet("/Version", () => config["name"]);

        app.MapInterfaces(conf, "/ApiList");

        //静态文件
        app.UseStaticFiles(new StaticFileOptions() { FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(webDir) });
        //默认url不带'/'时会出现在资源管理器看不到的问题
        app.MapGet("/", (HttpResponse resp) => resp.Redirect("default.html"));

        //登录验证拦截
        app.UseMiddleware<Authorizer>(conf["Token"]);

        app.Run(null);
    }
}
