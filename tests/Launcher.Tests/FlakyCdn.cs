/*
 * Serves one in-memory file on a free local port and fails requests in a scripted order, so
 * download tests can reproduce broken and stalled connections. Requests take faults from one
 * shared queue. Once it is empty, each request gets the full file with Range support.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Launcher.Tests;
/// <summary>
/// 测试辅助：在 127.0.0.1 随机端口上提供一个文件的 CDN，按顺序给前几个请求制造故障：
/// "cut" 只发出一半内容就断开连接，"stall" 一直不回应（客户端超时），null 正常回答；之后的请求都正常回答（支持 Range）
/// </summary>
public static class FlakyCdn
{
    /// <summary>
    /// 启动并返回文件地址
    /// </summary>
    public static async Task<string> Start(byte[] bytes, params string[] faults)
    {
        Queue<string> queue = new Queue<string>(faults);
        WebApplication app = WebApplication.CreateBuilder().Build();
        // Port 0 lets the OS pick a free port, and app.Urls holds the bound address after
        // StartAsync.
        app.Urls.Add("http://127.0.0.1:0");
        app.MapGet("/package.zip", async context =>
        {
            queue.TryDequeue(out string fault);
            if (fault == "stall")
            {
                await Task.Delay(5000);
            }
            else if (fault == "cut")
            {
                // Announcing the full length before sending half and aborting makes the client see
                // a truncated body rather than a complete short file.
                context.Response.ContentLength = bytes.Length;
                await context.Response.Body.WriteAsync(bytes.AsMemory(0, bytes.Length / 2));
                await context.Response.Body.FlushAsync();
                context.Abort();
            }
            else
            {
                await Results.File(bytes, "application/zip", enableRangeProcessing: true).ExecuteAsync(context);
            }
        });
        await app.StartAsync();
        return app.Urls.First() + "/package.zip";
    }
}
