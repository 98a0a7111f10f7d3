/*
 * Caches two brushes from the application resources. Initialize must run after
 * Application.Current's resources are loaded, and until then both properties are null.
 */
using System.Windows;
using System.Windows.Media;

namespace Launcher.Code.Utils
{
    /// <summary>
    /// 静态模板类
    /// 项目启动时从app.xaml加载资源到对应属性
    /// </summary>
    public static class StaticTemplate
    {
        /// <summary>
        /// 初始化
        /// </summary>
        public static void Initialize()
        {
            // FindResource throws if the key is missing. A resource that is not a Brush leaves the
            // property null.
            CustomBrush1 = Application.Current.FindResource("CustomBrush1") as Brush;
            CustomBrush2 = Application.Current.FindResource("CustomBrush2") as Brush;
        }

        public static Brush? CustomBrush1 { get; private set; }
        public static Brush? CustomBrush2 { get; private set; }
    }
}
