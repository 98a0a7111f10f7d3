using LitJson;

namespace Launcher.Code.Module;
/// <summary>
/// 存放启动器的一些必要的数据
/// </summary>
public static class AppData
{
    /// <summary>
    /// 启动器的下载连接
    /// </summary>
    public static string DownloadUrl { get; set; } = null;

    /// <summary>
    /// 启动器名
    /// </summary>
    public static string LauncherName { get; set; } = "示例游戏启动器";

    /// <summary>
    /// 启动器唯一ID，在服务器能找到这个ID对应的启动器数据，不同的启动器这个值不能一样
    /// </summary>
    public static string LauncherId { get; set; } = "YOUR_LAUNCHER_ID";

    /// <summary>
    /// 本地的启动器版本
    /// </summary>
    public static string LocalVersion { get; set; } = "1.1.1";

    /// <summary>
    /// 服务器地址
    /// </summary>
    public static string ApiUrl { get; set; } = "https://api.game-launcher.example/";

    /// <summary>
    /// 额外参数
    /// </summary>
    public static JsonData Extra { get; set; } = null;

    /// <summary>
    /// 最新的启动器版本，在后台初始化时会更新这个
    /// </summary>
    public static string NewestVersion { get; set; } = "1.1.1";
}//Class_end
