/*
 * Bindable item describing one game for the launcher's list. Version, URL, path and navigation
 * data are plain properties with no change notification. Icon, Name, NameColor and Selected raise
 * PropertyChanged so bound views update. Selecting an item switches its name colour between black
 * and the shared CustomBrush1.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System;
using System.Collections.Generic;
using System.Windows.Input;
using LitJson;
using static Launcher.Code.Utils.StaticTemplate;

namespace Launcher.Code.ViewModel
{
    public class GameModel : INotifyPropertyChanged
    {
        private ImageSource _icon;
        private string _name;
        private Brush _nameColor;
        private bool _selected;

        public int Id { get; set; }

        public string LocalVersion { get; set; }

        public string NewestVersion { get; set; }

        public string GameName { get; set; }

        public string EnglishName { get; set; }

        public string CdnUrl { get; set; }

        public string IconUrl { get; set; }

        public string BgUrl { get; set; }

        public Uri WebsiteUrl { get; set; }

        public string ISBN { get; set; }

        public string HealthNotice { get; set; }

        public string IconPath { get; set; }

        public string BgPath { get; set; }

        public string GameDir { get; set; }

        public string GamePersistentDataDir { get; set; }

        public string GameAssetsDir { get; set; }

        public string GameTips { get; set; }

        /// <summary>
        /// Raw JSON entries from LitJson, kept unparsed.
        /// </summary>
        public List<JsonData> Navgations { get; set; }

        public GameModel()
        {
            // Starts in the unselected colour, which matches what the Selected setter uses for
            // false.
            NameColor = CustomBrush1;
        }

        /// <summary>
        /// Raises no notification, so a binding only sees a value already set when it reads the
        /// property.
        /// </summary>
        public ImageSource Bg { get; set; }

        public ImageSource Icon
        {
            get
            {
                return _icon;
            }
            set
            {
                _icon = value;
                OnPropertyChanged(nameof(Icon));
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
                // Names longer than four characters are cut to four plus "..". For example,
                // "Adventure" becomes "Adve..", and that shortened value is what the getter
                // returns.
                if (_name.Length > 4)
                {
                    _name = _name.Substring(0, 4) + "..";
                }
                OnPropertyChanged(nameof(Name));
            }
        }

        public Brush NameColor
        {
            get
            {
                return _nameColor;
            }
            set
            {
                _nameColor = value;
                OnPropertyChanged(nameof(NameColor));
            }
        }

        public bool Selected
        {
            get
            {
                return _selected;
            }
            set
            {
                _selected = value;
                // Setting NameColor raises its own notification before Selected's, so the colour
                // updates together with the selection.
                NameColor = Selected ? Brushes.Black : CustomBrush1;
                OnPropertyChanged(nameof(Selected));
            }
        }

        public ICommand SelectCommand { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for the named property. It does nothing when there are no
        /// subscribers.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
