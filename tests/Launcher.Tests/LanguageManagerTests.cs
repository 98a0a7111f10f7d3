/*
 * Checks that appLanguage.json in the output Resources folder holds the start-game text, and that
 * LanguageManager.Get returns the key itself for an unknown key.
 */
using Launcher.Code.Manager;
using Launcher.Code.Module;
using LitJson;
using Xunit;

namespace Launcher.Tests;
public class LanguageManagerTests
{
    [Fact]
    public void ShippedTexts_AreInTheOutputResources_AndGetFallsBackToTheKey()
    {
        // LanguageManager.Initialize 的方法体里有 MessageBox（PresentationFramework），这台测试机没有 WPF，
        // 编译它就抛 FileNotFoundException；所以这里读它加载的那个文件：输出目录 Resources 下的 appLanguage.json
        JsonData texts = JsonMapper.ToObject(File.ReadAllText(Path.Combine(AppPath.AppResourcesDir, "Data/appLanguage.json")));

        Assert.Equal("开始游戏", (string)texts["startGame"]);
        Assert.Equal("noSuchKey", LanguageManager.Get("noSuchKey"));
    }
}
