/*
 * View model for the startup window. It publishes itself as Ins, holds the tips text and window
 * title as bindable properties that raise PropertyChanged, and closes the window on request.
 */
namespace Launcher.Code.ViewModel
{
    using System.ComponentModel;
    
    public class StartupWindowModel : INotifyPropertyChanged
    {
        public static StartupWindowModel Ins { get; private set; }

        private readonly StartupWindow m_Window;
        private string m_Text_Tips;
        private string m_Text_WindowTitle;

        public StartupWindowModel(StartupWindow window)
        {
            // Ins is how other code reaches this view model; it stays set until CloseWindow runs.
            Ins = this;
            m_Window = window;
        }

        public string Text_Tips
        {
            get { return m_Text_Tips; }
            set
            {
                m_Text_Tips = value;
                OnPropertyChanged(nameof(this.Text_Tips));
            }
        }

        public string Text_WindowTitle
        {
            get { return m_Text_WindowTitle; }
            set
            {
                m_Text_WindowTitle = value;
                
                OnPropertyChanged(nameof(this.Text_WindowTitle));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void CloseWindow()
         {
            m_Window?.Close();
            // Clearing Ins after closing lets callers test for null instead of using a view model
            // whose window is gone.
            Ins = null;
        }
    }
}
