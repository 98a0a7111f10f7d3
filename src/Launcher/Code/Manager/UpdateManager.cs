/*
 * Keeps at most one Updater per game id in a shared dictionary and starts, resumes, pauses,
 * cancels or forgets them. StartUpdater enforces the AppSetting.MeanWhileUpdate limit on how many
 * updaters are recorded at once. An entry leaves the dictionary only through CancelUpdater or
 * RemoveUpdater, so a finished updater keeps counting against the limit until one of those is
 * called.
 */
using System.Collections.Generic;
using System.Net.Http;
using Launcher.Code.Module;
using Launcher.Code.ViewModel;

namespace Launcher.Code.Manager;
/// <summary>
/// 更新管理器，用于管理和控制各个游戏的更新器
/// </summary>
public static class UpdateManager
{
    /// <summary>
    /// 存放着各个不同游戏的游戏更新器
    /// </summary>
    private static readonly Dictionary<int, Updater> m_UpdaterDict = new Dictionary<int, Updater>();

    /// <summary>
    /// 开始一个更新器
    /// </summary>
    /// <param name="game"></param>
    /// <returns>错误码</returns>
    public static int StartUpdater(GameModel game)
    { 
        //0 - 启动成功
        //1 - 启动失败，同时进行的更新达到上限
        //2 - 启动失败，未知原因（检查是不是已经进入更新状态）

        if (m_UpdaterDict.Count >= AppSetting.MeanWhileUpdate && !m_UpdaterDict.ContainsKey(game.Id))
        {
            // Paused updaters still count: with the default limit of 3 and three games recorded, a
            // fourth game gets 1, while any of the three can still be restarted.
            return 1;
        }

        // A new updater is recorded before Start, so it counts against the limit from the moment
        // it runs.
        if (!m_UpdaterDict.TryGetValue(game.Id,out var updater))
        {
            updater = new Updater(game);
            m_UpdaterDict.Add(game.Id,updater);
            updater.Start();
            return 0;
        }

        // A recorded, paused updater is resumed through the same Start call; one that is already
        // running gets 2.
        if (updater.IsPause)
        {
            updater.Start();
            return 0;
        }

        return 2;
    }

    /// <summary>
    /// 取消一个更新器，会清除这个id对应的更新器
    /// </summary>
    /// <param name="gameId"></param>
    /// <returns></returns>
    public static bool CancelUpdater(int gameId)
    {
        if (m_UpdaterDict.TryGetValue(gameId, out var updater))
        {
            // Removed before Cancel, so the id is free for a new updater even while the old one is
            // stopping.
            m_UpdaterDict.Remove(gameId);
            updater.Cancel();
            return true;
        }
        return false;
    }

    /// <summary>
    /// 暂停一个更新器
    /// </summary>
    /// <param name="gameId"></param>
    /// <returns></returns>
    public static bool PauseUpdater(int gameId)
    {
        if (m_UpdaterDict.TryGetValue(gameId, out var updater))
        {
            // Pausing an updater that is already paused is skipped but still reports true; false
            // only means no updater is recorded for the id.
            if (!updater.IsPause)
            {
                updater.Pause();
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// 从记录中移除一个更新器，但不会停止
    /// </summary>
    /// <param name="gameId"></param>
    public static void RemoveUpdater(int gameId)
    {
        // Only forgets the entry; the updater itself keeps running and no longer counts against
        // the limit.
        if (m_UpdaterDict.TryGetValue(gameId, out var updater))
        {
            m_UpdaterDict.Remove(gameId);
        }       
    }

    /// <summary>
    /// 通过游戏id获取一个更新器
    /// </summary>
    /// <param name="gameId"></param>
    /// <returns></returns>
    public static Updater GetUpdater(int gameId)
    {
        if (m_UpdaterDict.TryGetValue(gameId, out var updater))
        {
            return updater;
        }
        return null;      
    }
}//Class_end
