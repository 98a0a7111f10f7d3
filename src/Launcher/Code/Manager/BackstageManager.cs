/*
 * Talks to the launcher backend over HTTP and copies the answers into shared static state. Init
 * asks for the newest launcher version and its download link and stores them in AppData. GetGames
 * builds one GameModel per listed game in GameData.Games, sets up its local folders, fetches its
 * icon and reads its installed version. GetVersion refreshes one listed game's newest version.
 * Every request is built on AppData.ApiUrl, and the first two also send AppData.LauncherId, so the
 * app configuration must be loaded first. Each method turns an exception, a non-success code or an
 * empty reply into a message string instead of throwing, and returns an empty string on success.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Launcher.Code.Module;
using Launcher.Code.Utils;
using Launcher.Code.ViewModel;
using LitJson;

namespace Launcher.Code.Manager;
/// <summary>
/// 发生请求并处理后台数据
/// </summary>
public class BackstageManager
{
	/// <summary>
	/// 进行后台的初始化
	/// </summary>
	/// <param name="cts"></param>
	/// <returns>错误信息字符串，如果为null则表明成功</returns>
	public static async Task<string> Init(CancellationTokenSource cts)
	{
        // Stays empty on success; callers test the result with string.IsNullOrEmpty, so either
        // empty or null means no error.
        string errorMsg = string.Empty;
        try
        {
            // 检查更新启动器的请求
            string url = "launcher/init?launcherid=" + AppData.LauncherId;
            // The cpsid parameter is sent only when Extra holds all four click keys; if any one of
            // them is missing, none of them is sent.
            if (AppData.Extra != null && AppData.Extra.ContainsKey("Click_PackageId") && AppData.Extra.ContainsKey("Click_MainId") && AppData.Extra.ContainsKey("Click_GameId") && AppData.Extra.ContainsKey("Click_PlainId"))
            {
                url += $"&cpsid={(string)AppData.Extra["Click_MainId"]}_{(string)AppData.Extra["Click_GameId"]}_{(string)AppData.Extra["Click_PackageId"]}_{(string)AppData.Extra["Click_PlainId"]}";
            }
            using (var requester = new HttpRequester())
            {
                string responseText = await requester.GetAsync(AppData.ApiUrl + url, cts);
                if (!string.IsNullOrEmpty(responseText))
                {
                    JsonData json = JsonMapper.ToObject(responseText);
                    // Only code 1 counts as success; any other code makes the server's msg field
                    // the error text.
                    if ((int)json["code"] == 1)
                    {
                        JsonData data = json["data"];
                        // StartupModule compares this value with AppData.LocalVersion and opens
                        // the download link when they differ.
                        AppData.NewestVersion = (string)data["version"];
                        AppData.DownloadUrl = (string)data["cdnUrl"];
                    }
                    else
                    {
                        errorMsg = (string)json["msg"];
                    }
                }
                else
                {
                    // An empty body is reported with localized text rather than treated as
                    // success.
                    errorMsg = LanguageManager.Get("backstageReturnEmpty");
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception from the request or the parsing ends here, so Init never throws to its
            // caller.
            errorMsg = ExceptionUtil.GetExceptionMessage(ex);
        }
        return errorMsg;
    }

    /// <summary>
    /// 加载游戏列表页
    /// </summary>
    /// <param name="cts"></param>
    /// <returns>错误信息字符串，如果为null则表明成功</returns>
    public static async Task<string> GetGames(CancellationTokenSource cts)
    {
        string errorMsg = string.Empty;
        try
        {
            // 获取游戏列表的请求
            string url = "launcher/getgames?launcherid=" + AppData.LauncherId;
            using (var requester = new HttpRequester())
            {
                string responseText = await requester.GetAsync(AppData.ApiUrl + url, cts);
                if (!string.IsNullOrEmpty(responseText))
                {
                    JsonData json = JsonMapper.ToObject(responseText);
                    if ((int)json["code"] == 1)
                    {
                        JsonData gameList = json["data"];
                        // Each element of data becomes one game, in the order the server lists
                        // them.
                        for (int i = 0; i < gameList.Count; i++) 
                        {
                            JsonData gameData = gameList[i];
                            GameModel game = new GameModel();
                            // The model goes into the shared observable collection before its
                            // fields are filled, so anything bound to GameData.Games sees it while
                            // the rest of this loop body runs.
                            GameData.Games.Add(game);
                            game.Id = (int)gameData["id"];
                            game.GameName = (string)gameData["name"];//名字在这里交换
                            game.Name = game.GameName;//名字在这里交换
                            game.EnglishName = (string)gameData["englishName"];
                            game.NewestVersion = (string)gameData["version"];
                            game.CdnUrl = (string)gameData["cdnUrl"];
                            game.IconUrl = (string)gameData["iconUrl"];
                            game.BgUrl = (string)gameData["bgUrl"];
                            // A missing or empty webUrl leaves WebsiteUrl null; a non-empty one
                            // must be an absolute URI, or the Uri constructor throws and the whole
                            // call ends with that message.
                            if (gameData.ContainsKey("webUrl"))
                            {
                                string webUrl = (string)gameData["webUrl"];
                                if (string.IsNullOrEmpty(webUrl))
                                {
                                    game.WebsiteUrl = null;
                                }
                                else
                                {
                                    game.WebsiteUrl = new Uri(webUrl);
                                }
                            }
                            else
                            {
                                game.WebsiteUrl = null;
                            }
                            game.ISBN = (string)gameData["isbn"];
                            game.HealthNotice = (string)gameData["healthNotice"];
                            // gameTips is optional and falls back to an empty string, unlike isbn
                            // and healthNotice, which are read without a ContainsKey check.
                            game.GameTips = gameData.ContainsKey("gameTips") ? (string)gameData["gameTips"] : string.Empty;
                            // Navgations stays unset when nav_list is absent or null; otherwise it
                            // holds only the entries whose url is present and non-empty.
                            if(gameData.ContainsKey("nav_list"))
                            {
                                JsonData navgations = gameData["nav_list"];
                                if (navgations != null)
                                {
                                    game.Navgations = new List<JsonData>();
                                    // nav_list may arrive either as a JSON array or as a string
                                    // that contains a JSON array, so the string form is parsed
                                    // first.
                                    if (navgations.IsString)
                                    {
                                        navgations = JsonMapper.ToObject((string)navgations);
                                    }
                                    for (int j = 0; j < navgations.Count; j++)
                                    {
                                        if (navgations[j].ContainsKey("url") && !string.IsNullOrEmpty((string)navgations[j]["url"]))
                                        {
                                            game.Navgations.Add(navgations[j]);
                                        }
                                    }
                                }
                            }
                            // EnglishName is trimmed before it names any folder, so " Demo "
                            // becomes the folder Demo.
                            game.EnglishName = game.EnglishName.Trim();
                            // The CDN base gets a Windows segment appended; Path.Combine joins it
                            // with the platform separator, so the URL is normalized again after
                            // joining.
                            game.CdnUrl = PathHelper.NormalizeNetUrl(game.CdnUrl);
                            game.CdnUrl = Path.Combine(game.CdnUrl, "Windows");
                            game.CdnUrl = PathHelper.NormalizeNetUrl(game.CdnUrl);
                            // CombineWithin throws if the server's EnglishName would lead outside
                            // the games folder, and that fails the whole list load.
                            game.GameDir = CombineWithin(AppPath.GamesDir, game.EnglishName);
                            // Local layout is
                            // GamesDir/EnglishName/EnglishName_Data/StreamingAssets, with
                            // GameAssets inside it; the local version file is read from
                            // StreamingAssets below.
                            game.GamePersistentDataDir = Path.Combine(game.GameDir, game.EnglishName + "_Data", "StreamingAssets");
                            game.GameAssetsDir = Path.Combine(game.GamePersistentDataDir, "GameAssets");
                            string gameResourcesDir = CombineWithin(AppPath.GamesResourcesDir, game.EnglishName);
                            // The per-game resources folder is created here so the icon download
                            // has somewhere to write.
                            PathHelper.CheckAndCompletePath(gameResourcesDir);
                            // Image file names come from the last segment of their URLs, so
                            // .../img/icon.png gives icon.png, and they are also checked to stay
                            // inside the resources folder.
                            string fileName = Path.GetFileName(game.IconUrl);
                            game.IconPath = CombineWithin(gameResourcesDir, fileName);
                            fileName = Path.GetFileName(game.BgUrl);
                            game.BgPath = CombineWithin(gameResourcesDir, fileName);
                            // Only the icon is downloaded and loaded here; the background only
                            // gets its BgPath. LoadImage is given the bundled default game icon as
                            // its second path.
                            await ImageUtil.DownloadImageAsync(game.IconUrl, game.IconPath, cts);
                            game.Icon = ImageUtil.LoadImage(game.IconPath, Path.Combine(AppPath.AppResourcesDir, "Image/icon_default_game.png"));
                            // Null when the StreamingAssets folder does not exist yet.
                            game.LocalVersion = await VersionHelper.ReadLocalVersionAsync(game.GamePersistentDataDir, cts);
                        }
                    }
                    else
                    {
                        errorMsg = (string)json["msg"];
                    }
                }
                else
                {
                    errorMsg = LanguageManager.Get("backstageReturnEmpty");
                }
            }
        }
        catch (Exception ex)
        {
            errorMsg = ExceptionUtil.GetExceptionMessage(ex);
        }
        return errorMsg;
    }

    /// <summary>
    /// 拼接路径，并确保结果位于指定目录之内
    /// </summary>
    private static string CombineWithin(string baseDir, string name)
    {
        // With base C:\Games and name ..\x, the relative path is ..\x and the method throws. A
        // rooted name such as D:\x replaces the base in Path.Combine, the relative path stays
        // rooted and it throws too. An empty name yields . and is allowed.
        string path = Path.Combine(baseDir, name);
        string relative = Path.GetRelativePath(Path.GetFullPath(baseDir), Path.GetFullPath(path));
        // Testing for exactly .. and for .. followed by a separator rejects parent folders without
        // rejecting a name such as ..data that merely begins with dots.
        if (Path.IsPathRooted(relative) || relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar))
        {
            throw new InvalidDataException($"Path is outside of {baseDir}: {name}");
        }
        return path;
    }

    /// <summary>
    /// Refreshes the NewestVersion of a game already in GameData.Games; unlike the other requests
    /// it takes no cancellation source, and it reports gameNotFound when the id is not listed.
    /// </summary>
    public static async Task<string> GetVersion(int gameId)
    {
        string errorMsg = string.Empty;
        try
        {
            // 获取游戏最新版本的请求
            string url = "launcher/getversion?gameId="+gameId.ToString();
            using (var requester = new HttpRequester())
            {
                string responseText = await requester.GetAsync(AppData.ApiUrl + url);
                if (!string.IsNullOrEmpty(responseText))
                {
                    JsonData json = JsonMapper.ToObject<JsonData>(responseText);
                    if ((int)json["code"] == 1)
                    {
                        JsonData gameData = json["data"];
                        var game = GameData.GetGame(gameId);
                        if(game != null)
                        {
                            game.NewestVersion = (string)gameData["version"];
                        }
                        else
                        {
                            errorMsg = LanguageManager.Get("gameNotFound");
                        }
                    }
                    else
                    {
                        errorMsg = (string)json["msg"];
                    }
                }
                else
                {
                    errorMsg = LanguageManager.Get("backstageReturnEmpty");
                }
            }
        }
        catch (Exception ex)
        {
            errorMsg = ExceptionUtil.GetExceptionMessage(ex);
        }
        return errorMsg;
    }
}//Class_end
