/*
 * Downloads and installs a game's pending versions in log order. The CDN's version log is trimmed
 * to the entries between the local and newest versions, starting from the last full package. For
 * each entry, the zip is downloaded (given its MD5), unzipped into the game directory and recorded
 * as the local version. Start, Pause and Cancel share one cancellation source, and each new run
 * waits for the previous task to end first. Progress and tips are kept in properties and posted to
 * the main window model on the synchronization context captured by Start.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Launcher.Code.Utils;
using Launcher.Code.ViewModel;
using LitJson;

namespace Launcher.Code.Manager;
/// <summary>
/// 游戏更新器，按CDN上的版本日志下载、校验并解压游戏的全量包和补丁包
/// </summary>
public class Updater
{
    /// <summary>
    /// 版本日志文件名
    /// </summary>
    private const string VERSION_LOG_FILE_NAME = "versionLog.json";

    private readonly GameModel m_Game;
    private CancellationTokenSource m_Cts;
    private SynchronizationContext m_Context;
    private Task m_Task;

    public Updater(GameModel game)
    {
        m_Game = game;
    }

    /// <summary>
    /// 是否已暂停
    /// </summary>
    public bool IsPause { get; private set; }

    /// <summary>
    /// 当前的更新提示
    /// </summary>
    public string UpdateTip { get; private set; }

    /// <summary>
    /// 当前的进度（下载时为字节数，解压时为文件数）
    /// </summary>
    public long UpdateProgress { get; private set; }

    /// <summary>
    /// 当前进度的总量
    /// </summary>
    public long UpdateTotal { get; private set; }

    /// <summary>
    /// 开始（或继续）更新，不阻塞调用者
    /// </summary>
    public void Start()
    {
        IsPause = false;
        // Captured on every Start so that Post sends window updates back to the caller's context;
        // without one, updates run on whichever thread reports them.
        m_Context = SynchronizationContext.Current;
        m_Cts = CancellationTokenSourcePool.TakeCts();
        // The previous task is handed in so the new run awaits it, so after Pause then Start the
        // cancelled run ends before the new one writes into the same paths.
        m_Task = this.UpdateAsync(m_Task, m_Cts);
    }

    /// <summary>
    /// 暂停更新，已下载的临时文件会保留，下次开始时断点续传
    /// </summary>
    public void Pause()
    {
        IsPause = true;
        // Cancelling sends the running UpdateAsync to its silent catch, so the paused tip set next
        // is not replaced by a failure tip.
        m_Cts?.Cancel();
        this.SetTip(LanguageManager.Get("updatePaused"));
    }

    /// <summary>
    /// 取消更新
    /// </summary>
    public void Cancel()
    {
        m_Cts?.Cancel();
    }

    /// <summary>
    /// 执行更新，上一次（已取消的）执行结束后才开始
    /// </summary>
    /// <param name="previous"></param>
    /// <param name="cts"></param>
    /// <returns></returns>
    private async Task UpdateAsync(Task previous, CancellationTokenSource cts)
    {
        try
        {
            if (previous != null)
            {
                // Awaiting an earlier run never throws here, because the two catch blocks below
                // together catch every Exception.
                await previous;
            }
            this.SetTip(LanguageManager.Get("getUpdate"));
            foreach (VersionUpdateInfo info in await this.GetUpdateInfosAsync(cts))
            {
                PathHelper.CheckAndCompletePath(m_Game.GameDir);
                string zipPath = Path.Combine(m_Game.GameDir, info.fileName);
                string url = m_Game.CdnUrl + info.version + "/" + info.fileName;
                using (HttpDownloader downloader = new HttpDownloader(url, zipPath, info.fileMD5,
                    (progress, total) => this.SetProgress(LanguageManager.Get("downloading") + CommonUtil.GetProgress_MB(progress, total), progress, total)))
                {
                    DownloadResult result = await downloader.DownloadAsync(cts);
                    // Any result other than Completed, a cancelled download included, becomes an
                    // exception; the when filter below then separates this run's own cancellation
                    // from a real failure.
                    if (result.type != DownloadResultType.Completed)
                    {
                        throw new Exception($"[{result.type}] {result.errorMsg}");
                    }
                }
                await UnzipHelper.UnzipAsync(zipPath, m_Game.GameDir, info.fileCount, cts,
                    (index, count) => this.SetProgress(LanguageManager.Get("unzipping") + $"{index}/{count}", index, count));
                // The local version is written after each package, so an interrupted update
                // resumes at the next entry, since the next Start filters the log against the new
                // LocalVersion.
                await VersionHelper.WriteLocalVersionAsync(info.version, m_Game.GamePersistentDataDir);
                m_Game.LocalVersion = info.version;
            }
            UpdateManager.RemoveUpdater(m_Game.Id);
            this.Post(() => MainWindowModel.Ins?.UpdateFinished(m_Game.Id));
        }
        catch (Exception e) when (!cts.IsCancellationRequested)
        {
            UpdateManager.RemoveUpdater(m_Game.Id);
            this.Post(() => MainWindowModel.Ins?.ShowUpdate(m_Game.Id));
            this.SetTip(LanguageManager.Get("updateFailed") + ExceptionUtil.GetExceptionMessage(e));
        }
        catch (Exception)
        {
            //被自身的取消结束（暂停、取消、关闭应用），什么都不改
        }
        finally
        {
            // The source goes back to the pool whatever the outcome, after the catch filter has
            // already read IsCancellationRequested.
            CancellationTokenSourcePool.ReturnCts(cts);
        }
    }

    /// <summary>
    /// 读取版本日志，取出本地版本之后、最新版本为止要更新的条目（从最后一个全量包开始）
    /// </summary>
    /// <param name="cts"></param>
    /// <returns></returns>
    private async Task<List<VersionUpdateInfo>> GetUpdateInfosAsync(CancellationTokenSource cts)
    {
        string json;
        using (var requester = new HttpRequester())
        {
            json = await requester.GetAsync(m_Game.CdnUrl + VERSION_LOG_FILE_NAME, cts);
        }

        List<VersionUpdateInfo> infos = new List<VersionUpdateInfo>();
        foreach (JsonData item in JsonMapper.ToObject(json))
        {
            string version = (string)item["version"];
            // An entry is kept when VersionCanUpdate accepts it against the local version but not
            // against the newest version.
            if (VersionHelper.VersionCanUpdate(version, m_Game.LocalVersion) && !VersionHelper.VersionCanUpdate(version, m_Game.NewestVersion))
            {
                VersionUpdateInfo info = new VersionUpdateInfo(version, (string)item["fileMD5"], (int)item["fileCount"], (string)item["updateType"], (string)item["fileName"]);
                if (info.updateType == "full")
                {
                    // A full package supersedes everything before it, so the list restarts there;
                    // with patch 1.1, full 1.2 and patch 1.3 all in range, only 1.2 then 1.3 are
                    // installed.
                    infos.Clear();
                }
                infos.Add(info);
            }
        }

        // The last kept entry must equal the newest version; an empty list, or a log that stops
        // short of it, fails the run with the versionNotFound tip.
        if (infos.Count == 0 || !VersionHelper.SameVersion(infos[^1].version, m_Game.NewestVersion))
        {
            throw new Exception(LanguageManager.Get("versionNotFound") + m_Game.NewestVersion);
        }
        return infos;
    }

    /// <summary>
    /// 更新进度和提示，并通知窗口
    /// </summary>
    private void SetProgress(string tip, long progress, long total)
    {
        UpdateProgress = progress;
        UpdateTotal = total;
        this.SetTip(tip);
        // Values are captured for the posted lambda so the window gets this call's numbers even if
        // the properties change before it runs.
        this.Post(() => MainWindowModel.Ins?.UpdateProgressSetValue(m_Game.Id, progress, total));
    }

    /// <summary>
    /// 更新提示，并通知窗口
    /// </summary>
    private void SetTip(string tip)
    {
        UpdateTip = tip;
        this.Post(() => MainWindowModel.Ins?.UpdateTipSetText(m_Game.Id, tip));
    }

    /// <summary>
    /// 在开始更新时的同步上下文（界面线程）执行，没有时直接执行
    /// </summary>
    private void Post(Action action)
    {
        // With no captured context the action runs at once on the current thread.
        if (m_Context == null)
        {
            action();
        }
        else
        {
            m_Context.Post(_ => action(), null);
        }
    }
}//Class_end
