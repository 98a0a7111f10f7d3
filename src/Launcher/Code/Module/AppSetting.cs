namespace Launcher.Code.Module;
/// <summary>
/// UpdateManager compares its entry count, paused updaters included, against this value.
/// </summary>
public static class AppSetting
{
    /// <summary>
    /// 可以同时进行更新的游戏数量
    /// </summary>
    public static int MeanWhileUpdate { get; set; } = 3;
}//Class_end
