// 替身：启动器后台和CDN的本地替身服务器，不是真正的后台（说明见 Program.cs）。
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;

namespace LauncherServer;
/// <summary>
/// 创建替身服务器；数据中的 {host} 会换成服务器自己的地址，所以任何端口都能用
/// </summary>
public static class StandInServer
{
    public static WebApplication Create(string[] args)
    {
        WebApplication app = WebApplication.CreateBuilder(args).Build();
        string baseDir = AppContext.BaseDirectory;
        JsonArray launchers = JsonNode.Parse(File.ReadAllText(Path.Combine(baseDir, "launchers.json")))!["launchers"]!.AsArray();

        JsonNode? FindLauncher(string? id) => launchers.FirstOrDefault(l => (string?)l!["id"] == id);

        app.MapGet("/launcher/init", (HttpRequest request, string? launcherid) =>
        {
            JsonNode? launcher = FindLauncher(launcherid);
            if (launcher == null)
            {
                return Fail("启动器不存在：" + launcherid);
            }
            return Answer(request, new JsonObject { ["version"] = launcher["version"]!.DeepClone(), ["cdnUrl"] = launcher["cdnUrl"]!.DeepClone() });
        });

        app.MapGet("/launcher/getgames", (HttpRequest request, string? launcherid) =>
        {
            JsonNode? launcher = FindLauncher(launcherid);
            if (launcher == null)
            {
                return Fail("启动器不存在：" + launcherid);
            }
            return Answer(request, launcher["games"]!.DeepClone());
        });

        app.MapGet("/launcher/getversion", (HttpRequest request, int? gameId) =>
        {
            JsonNode? game = launchers.SelectMany(l => l!["games"]!.AsArray()).FirstOrDefault(g => (int)g!["id"]! == gameId);
            if (game == null)
            {
                return Fail("游戏不存在：" + gameId);
            }
            return Answer(request, new JsonObject { ["version"] = game["version"]!.DeepClone() });
        });

        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Path.Combine(baseDir, "cdn")),
            RequestPath = "/cdn"
        });
        return app;
    }

    private static IResult Answer(HttpRequest request, JsonNode data)
    {
        string json = new JsonObject { ["code"] = 1, ["data"] = data }.ToJsonString();
        return Results.Content(json.Replace("{host}", $"{request.Scheme}://{request.Host}"), "application/json");
    }

    private static IResult Fail(string msg)
    {
        return Results.Content(new JsonObject { ["code"] = 0, ["msg"] = msg }.ToJsonString(), "application/json");
    }
}//Class_end
