// 替身服务入口：一个进程同时提供平台后端、LLM、文献检索源与本地图表服务的替身。
// 启动：dotnet run --project stubs/Standins -- --urls http://127.0.0.1:8088
Standins.StandinHost.Build(args).Run();
