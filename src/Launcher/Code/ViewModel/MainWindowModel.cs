/*
 * Drives the main launcher window: it lists the games, keeps one selected game and puts that
 * game's notices, navigation buttons, background, website and start/update state on screen. The
 * constructor wires the window's callbacks and restores the last selection, and OnSelectGame
 * refreshes the window. The Start button runs whichever of StartGame or UpdateGame is stored in
 * m_Window.StartGameAction at the time. The public setters at the end take a game id and ignore
 * calls for any game that is not current, so progress from background updaters never overwrites
 * the visible panel.
 */
namespace Launcher.Code.ViewModel
{
    using System;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using Code.Manager;
    using Code.Utils;
    using Controls;
    using LitJson;
    using Module;

    public class MainWindowModel : INotifyPropertyChanged
    {
        public static MainWindowModel Ins { get; private set; }
        private static readonly int NAVGATION_COUNT = 9;

        private MainWindow m_Window;
        private GameModel m_CurrentGame;
        private string m_Text_WindowTitle;

        public MainWindowModel(MainWindow window)
        {
            // Ins always refers to the most recently constructed instance.
            MainWindowModel.Ins = this;

            m_Window = window;
            m_Window.NavgationAction = this.OnNavgation;
            m_Window.PauseAction = this.OnPause;

            this.Games = GameData.Games;
            foreach (GameModel game in this.Games)
            {
                // Each game gets its own command that captures that game, so clicking its entry
                // selects it.
                game.SelectCommand = new RelayCommand(() => { this.OnSelectGame(game); });
            }

            if (this.Games.Count > 0)
            {
                // The last selection is stored as the game id in UTF-8 text. When this file is
                // present, it overrides GameData.SelectGameId.
                string path = Path.Combine(AppPath.AppStoreDir, "Data/select.dat");
                
                int selectGameId = GameData.SelectGameId;
                if (File.Exists(path))
                {
                    byte[] bytes = FileHelper.ReadBytes(path);
                    // If the text is not a number, TryParse sets the id to 0, which the next check
                    // turns into the first game.
                    int.TryParse(Encoding.UTF8.GetString(bytes), out selectGameId);
                }

                if (selectGameId <= 0)
                {
                    selectGameId = this.Games.First().Id;
                }

                // An id that matches no game also falls back to the first game.
                this.OnSelectGame(GameData.GetGame(selectGameId) ?? this.Games.First());
            }
        }

        /// <summary>
        /// Called when an update for gameId completes. If that game is still current, this hides
        /// the progress panel and turns the button back into a working Start button.
        /// </summary>
        public void UpdateFinished(int gameId)
        {
            if (m_CurrentGame.Id != gameId)
                return;
            
            this.UpdateGridVisibility(m_CurrentGame.Id, false);
            this.StartGameButtonSetGray(m_CurrentGame.Id, false);
            this.StartGameButtonSetText(m_CurrentGame.Id, LanguageManager.Get("startGame"));
            m_Window.StartGameAction = this.StartGame;
        }

        /// <summary>
        /// Puts the current game into the needs-update state. The button is enabled and labelled
        /// download when no local version exists and update otherwise, the progress panel is reset,
        /// and clicks go to UpdateGame.
        /// </summary>
        public void ShowUpdate(int gameId)
        {
            if (m_CurrentGame.Id != gameId)
                return;
            
            this.StartGameButtonSetGray(m_CurrentGame.Id, false);
            if (string.IsNullOrEmpty(m_CurrentGame.LocalVersion))
            {
                this.StartGameButtonSetText(m_CurrentGame.Id, LanguageManager.Get("downloadGame"));
            }
            else
            {
                this.StartGameButtonSetText(m_CurrentGame.Id, LanguageManager.Get("updateGame"));
            }

            this.UpdateGridVisibility(m_CurrentGame.Id, true);
            this.UpdateTipSetText(m_CurrentGame.Id, string.Empty);
            this.UpdateProgressSetValue(m_CurrentGame.Id, 0);
            m_Window.StartGameAction = this.UpdateGame;
        }

        private void UpdateGame()
        {
            // On result 0 the button is grayed and labelled updating, and the progress panel is
            // reset. Results 1 and 2 show the warning text keyed updaterFull or updaterExist, and
            // any other value does nothing.
            int result = UpdateManager.StartUpdater(m_CurrentGame);
            switch (result)
            {
                case 0:
                {
                    this.StartGameButtonSetGray(m_CurrentGame.Id, true);
                    this.StartGameButtonSetText(m_CurrentGame.Id, LanguageManager.Get("updating"));
                    this.UpdateGridVisibility(m_CurrentGame.Id, true);
                    this.UpdateTipSetText(m_CurrentGame.Id, LanguageManager.Get("getUpdate"));
                    this.UpdateProgressSetValue(m_CurrentGame.Id, 0);
                    break;
                }
                case 1:
                {
                    MessageBox.Show(LanguageManager.Get("updaterFull"), LanguageManager.Get("tips"), MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    break;
                }
                case 2:
                {
                    MessageBox.Show(LanguageManager.Get("updaterExist"), LanguageManager.Get("tips"), MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    break;
                }
            }
        }

        /// <summary>
        /// Re-enables the button after three seconds, for whichever game is current then. Until
        /// that point the button stays gray and ignores clicks.
        /// </summary>
        private async void StartGameButtonDelayShow()
        {
            await Task.Delay(3000);
            this.StartGameButtonSetGray(m_CurrentGame.Id, false);
        }

        private void StartGame()
        {
            // Clearing the action and graying the button stop a second click from starting another
            // check while this one runs. BackstageGetVersion restores the action on every outcome
            // except a version mismatch, where ShowUpdate installs UpdateGame instead.
            m_Window.StartGameAction = null;
            this.StartGameButtonSetGray(m_CurrentGame.Id, true);

            // The returned task is not awaited, so StartGame returns at once and the check
            // continues on its own.
            this.BackstageGetVersion(m_CurrentGame.Id);
        }

        private async Task BackstageGetVersion(int gameId)
        {
            // A non-empty result is shown as the failure detail. OK retries the query, and Cancel
            // re-enables the Start button.
            string result = await BackstageManager.GetVersion(gameId);
            if (!string.IsNullOrEmpty(result))
            {
                if (MessageBox.Show(LanguageManager.Get("getGameVersionFailed") + "\n" + result, LanguageManager.Get("retryOrExit"),
                    MessageBoxButton.OKCancel, MessageBoxImage.Error) == MessageBoxResult.OK)
                {
                    await this.BackstageGetVersion(gameId);
                }
                else
                {
                    this.StartGameButtonSetGray(m_CurrentGame.Id, false);
                    m_Window.StartGameAction = this.StartGame;
                }
            }
            else
            {
                // After a short pause, a version mismatch leads to the update state and a match
                // launches the game.
                await Task.Delay(500);
                if (!VersionHelper.SameVersion(m_CurrentGame.LocalVersion, m_CurrentGame.NewestVersion))
                {
                    this.ShowUpdate(m_CurrentGame.Id);
                }
                else
                {
                    // The action is restored before launching, so if the launch fails and the user
                    // cancels, the button works again once StartGameButtonDelayShow re-enables it.
                    m_Window.StartGameAction = this.StartGame;
                    this.StartProcess(gameId);
                }
            }
        }

        private void StartProcess(int gameId)
        {
            string message = string.Empty;
            GameModel game = GameData.GetGame(gameId);
            if (game != null)
            {
                // The executable is the game's English name plus .exe, started through the shell
                // with the game directory as its working directory.
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = game.EnglishName + ".exe",
                    WorkingDirectory = game.GameDir,
                    WindowStyle = ProcessWindowStyle.Normal,
                    UseShellExecute = true
                };

                try
                {
                    // AppData.Extra, when set, is passed to the game as its JSON text. If
                    // serialization fails, the error is reported instead of launching.
                    if (AppData.Extra != null)
                    {
                        startInfo.Arguments = AppData.Extra.ToJson();
                    }
                }
                catch (JsonException e)
                {
                    message = ExceptionUtil.GetExceptionMessage(e);
                };

                if (string.IsNullOrEmpty(message))
                {
                    // Disposing the Process object releases only the handle; the started game
                    // keeps running.
                    using (Process process = new Process())
                    {
                        process.StartInfo = startInfo;
                        try
                        {
                            process.Start();
                            // On success the button stays gray for three seconds and the failure
                            // dialog below is skipped.
                            this.StartGameButtonDelayShow();
                            return;
                        }
                        catch (Exception e)
                        {
                            message = ExceptionUtil.GetExceptionMessage(e);
                        }
                    }
                }
            }
            else
            {
                message = LanguageManager.Get("gameNotFound");
            }

            // Reached when the game is missing, the extra data cannot be serialized or the start
            // throws. OK retries the whole start sequence, including the version check.
            if (MessageBox.Show(LanguageManager.Get("gameStartFailed") + "\n" + message, LanguageManager.Get("retryOrExit"),
                MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
            {
                this.StartGame();
            }
            else
            {
                this.StartGameButtonDelayShow();
            }
        }

        /// <summary>
        /// 暂停当前游戏正在进行的更新，或继续已暂停的更新
        /// </summary>
        private void OnPause()
        {
            // A paused updater is handed to StartUpdater. In every other case, including when no
            // updater exists, PauseUpdater is called.
            Updater updater = UpdateManager.GetUpdater(this.CurrentGame.Id);
            if (updater != null && updater.IsPause)
            {
                UpdateManager.StartUpdater(this.CurrentGame);
            }
            else
            {
                UpdateManager.PauseUpdater(this.CurrentGame.Id);
            }
        }

        private void OnNavgation(int index)
        {
            // Each navigation entry is a JSON object with string fields name, type and url. index
            // is the position of the clicked button, which follows the order set up in
            // OnSelectGame.
            JsonData data = this.CurrentGame.Navgations[index];
            string name = (string)data["name"];
            string type = (string)data["type"];
            string url = (string)data["url"];

            switch (type)
            {
                // Type "0" hands the quoted URL to explorer.exe and type "1" opens the image
                // window unless one is already showing. Any other type is ignored.
                case "0":
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = "\"" + url + "\"",
                        UseShellExecute = true
                    };
                    Process.Start(startInfo);
                    break;
                }
                case "1":
                {
                    if (!ImageTipsWindow.Showed)
                    {
                        // Downloaded images are cached in a folder per game under the games
                        // resource directory.
                        ImageTipsWindow window = new ImageTipsWindow(name, url, Path.Combine(AppPath.GamesResourcesDir, this.CurrentGame.EnglishName));
                        window.Show();
                    }
                    
                    break;
                }
            }
        }

        private async void OnSelectGame(GameModel game)
        {
            // Nothing happens for null or for the game that is already selected, so reselecting
            // does not reload the background.
            if (game == null)
                return;
            if (this.CurrentGame != null)
            {
                if (this.CurrentGame.Id == game.Id)
                    return;
            }

            // GameData.SelectGameId and CurrentGame change before any await, so a different
            // selection made during the download can be detected below.
            GameData.SelectGameId = game.Id;
            this.CurrentGame = game;
            
            m_Window.HealthTipTextBlock.Text = game.HealthNotice;
            m_Window.ISBNTextBlock.Text = game.ISBN;
            if (!string.IsNullOrEmpty(game.GameTips))
            {
                m_Window.GameTips.Visibility = Visibility.Visible;
                m_Window.GameTipsTextBlock.Text = game.GameTips;
            }
            else
            {
                m_Window.GameTips.Visibility = Visibility.Hidden;
            }

            int index = 0;
            // Navigation buttons are matched to entries by position. Buttons past the last entry
            // are collapsed, and so are all of them when the game has no entries.
            foreach (object uiElement in m_Window.NavgationStackPanel.Children)
            {
                Button navgationButton = uiElement as Button;
                if (game.Navgations != null && index < game.Navgations.Count)
                {
                    navgationButton.Visibility = Visibility.Visible;
                    navgationButton.Content = (string)game.Navgations[index]["name"];
                }
                else
                {
                    navgationButton.Visibility = Visibility.Collapsed;
                }

                index++;
            }
            
            if (!File.Exists(game.BgPath))
            {
                CancellationTokenSource cts = CancellationTokenSourcePool.TakeCts();
                await ImageUtil.DownloadImageAsync(game.BgUrl, game.BgPath, cts);
                CancellationTokenSourcePool.ReturnCts(cts);
                //下载期间选择了其它游戏，不再显示这个游戏
                if (this.CurrentGame != game)
                    return;
            }

            m_Window.GameBgImage.Source = ImageUtil.LoadImage(game.BgPath, Path.Combine(AppPath.AppResourcesDir, "Image/bg_default_game.png"));
            
            if (game.WebsiteUrl != null)
            {
                m_Window.GameWebBrowser.Visibility = Visibility.Visible;
                m_Window.GameWebBrowser.Source = game.WebsiteUrl;
            }
            else
            {
                m_Window.GameWebBrowser.Visibility = Visibility.Hidden;
            }

            // The selection is saved only after the background step, so a call that returned early
            // after a switch does not write it.
            await FileHelper.WriteBytesAsync(Path.Combine(AppPath.AppStoreDir, "Data/select.dat"),
                Encoding.UTF8.GetBytes(game.Id.ToString()), null);

            // A running updater for this game takes precedence over the version check. The panel
            // shows its current tip and progress, and the button stays gray.
            Updater updater = UpdateManager.GetUpdater(game.Id);
            if (updater != null)
            {
                this.StartGameButtonSetGray(game.Id, true);
                this.StartGameButtonSetText(game.Id, LanguageManager.Get("updating"));
                this.UpdateGridVisibility(game.Id, true);
                this.UpdateTipSetText(game.Id, updater.UpdateTip);
                this.UpdateProgressSetValue(game.Id, updater.UpdateProgress, updater.UpdateTotal);
                return;
            }
            
            if (!VersionHelper.SameVersion(game.LocalVersion, game.NewestVersion))
            {
                this.ShowUpdate(game.Id);
            }
            else
            {
                this.StartGameButtonSetText(game.Id, LanguageManager.Get("startGame"));
                this.UpdateGridVisibility(game.Id, false);
                m_Window.StartGameAction = this.StartGame;
            }
        }

        public GameModel CurrentGame
        {
            get { return m_CurrentGame; }
            set
            {
                if (m_CurrentGame != null)
                {
                    m_CurrentGame.Selected = false;
                }
                
                m_CurrentGame = value;
                if (m_CurrentGame != null)
                {
                    m_CurrentGame.Selected = true;
                }

                // CallerMemberName supplies "CurrentGame" as the property name.
                OnPropertyChanged();
            }
        }

        public ObservableCollection<GameModel> Games { get; private set; }

        public string Text_WindowTitle
        {
            get { return m_Text_WindowTitle; }
            set
            {
                m_Text_WindowTitle = value;

                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void UpdateTipSetText(int gameId, string value)
        {
            if (this.CurrentGame.Id != gameId)
                return;

            m_Window.UpdateTipTextBlock.Text = value;
        }

        public void UpdateProgressSetValue(int gameId, int value)
        {
            if (this.CurrentGame.Id != gameId)
                return;

            m_Window.UpdateProgressBar.Value = value;
        }

        public void UpdateProgressSetValue(int gameId, long progress, long total)
        {
            if (this.CurrentGame.Id != gameId)
                return;

            // Converts bytes to a whole percentage: 512 of 2048 gives 25. Progress above total,
            // such as 3000 of 2000, is clamped to 100.
            int clampedProgress = Math.Clamp((int)((double)progress / total * 100), 0, 100);
            this.UpdateProgressSetValue(gameId, clampedProgress);
        }

        public void UpdateGridVisibility(int gameId, bool value)
        {
            if (this.CurrentGame.Id != gameId)
                return;

            m_Window.UpdateGrid.Visibility = value ? Visibility.Visible : Visibility.Hidden;
        }

        public void StartGameButtonSetText(int gameId, string value)
        {
            if (this.CurrentGame.Id != gameId)
                return;

            m_Window.StartGameButtonTextBlock.Text = value;
        }

        public void StartGameButtonSetGray(int gameId, bool gray)
        {
            if (this.CurrentGame.Id != gameId)
                return;

            GrayEffectImage.SetIsGrayEnabled(m_Window.StartGameButtonImage, gray);
            // Turning off hit testing makes the grayed button ignore clicks, not just look
            // disabled.
            m_Window.StartGameButton.IsHitTestVisible = !gray;
        }
    }
}
