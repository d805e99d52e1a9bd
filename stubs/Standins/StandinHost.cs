// 替身服务的装配：创建 WebApplication 并挂上各替身的路由（测试也通过它在 127.0.0.1 的空闲端口启动）。
namespace Standins;

public static class StandinHost
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.MapPlatform();
        app.MapLlm();
        app.MapFormatTemplates();
        app.MapSources();
        app.MapChart();
        return app;
    }
}
