using System.Collections.ObjectModel;
using System.Linq;
using Launcher.Code.ViewModel;

namespace Launcher.Code.Module;
/// <summary>
/// 存放游戏数据的模块
/// </summary>
public static class GameData
{
    public static int SelectGameId { get; set; }

    /// <summary>
    /// 存放着游戏列表
    /// </summary>
    public static ObservableCollection<GameModel> Games { get; } = new ObservableCollection<GameModel>();

    /// <summary>
    /// 获取指定id的游戏模型
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public static GameModel GetGame(int id)
    {
        // Returns the first match, or null when no game has this id.
        return Games.FirstOrDefault(o => o.Id == id);
    }
}//Class_end
