// 替身：启动器后台和CDN的本地替身服务器，不是真正的后台。
// 从旁边的 launchers.json 读出启动器和它们的游戏，回答 BackstageManager 的三个请求，
// 并把 cdn/ 文件夹作为静态文件提供（带 Content-Length，支持 Range 断点续传）。
// 启动：dotnet run --project stubs/LauncherServer -- --urls http://127.0.0.1:5080
LauncherServer.StandInServer.Create(args).Run();
