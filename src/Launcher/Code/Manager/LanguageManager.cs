/*
 * Loads the launcher's display texts from a JSON file of key/value strings under the resources
 * folder and serves them by key. Initialize must succeed before Get is useful; until then, and for
 * any unknown key, Get returns the key itself, so a missing text shows its key instead of failing.
 * A failed load shows a built-in message, because localized text is not available yet, asks the
 * app to close and returns false.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;
using Launcher.Code.Module;
using Launcher.Code.Utils;
using LitJson;

namespace Launcher.Code.Manager;
public static class LanguageManager
{
    private const string APP_LANGUAGE_FILE_NAME = "Data/appLanguage.json";

    private static readonly Dictionary<string, string> m_LanguageDict= new Dictionary<string, string>();

    public static bool Initialize()
    {
        return LoadAppLanguage();
    }


    /// <summary>
    /// 根据关键字获取对应的文本
    /// </summary>
    /// <param name="key"></param>
    /// <returns></returns>
    public static string Get(string key)
    {
        // Get("retryOrExit") returns the loaded text, or "retryOrExit" itself when the file lacked
        // that key.
        if (m_LanguageDict.Count > 0 && m_LanguageDict.TryGetValue(key, out string value))
        {
            return value;
        }
        return key;
    }

    private static bool LoadAppLanguage()
    {
        string configPath = Path.Combine(AppPath.AppResourcesDir, APP_LANGUAGE_FILE_NAME);
        if (!File.Exists(configPath))
        {
            if (MessageBox.Show("语言配置文件不存在，请联系客服", "确认并退出", MessageBoxButton.OK, MessageBoxImage.Error) == MessageBoxResult.OK)
            {
                AppModule.CloseApp();
            }
            return false;
        }

        string json = File.ReadAllText(configPath);
        if (string.IsNullOrEmpty(json))
        {
            if (MessageBox.Show("加载语言配置失败，请联系客服", "确认并退出", MessageBoxButton.OK, MessageBoxImage.Error) == MessageBoxResult.OK)
            {
                AppModule.CloseApp();
            }
            return false;
        }

        try
        {
            // Cleared first so that a reload replaces the texts; if parsing then throws, the
            // entries added before the failure stay in the dictionary.
            m_LanguageDict.Clear();
            JsonData jsonData = JsonMapper.ToObject(json);
            foreach (string key in jsonData.Keys)
            {
                // Any exception while adding, such as a failed cast of a value, ends in the
                // parse-failure dialog.
                m_LanguageDict.Add(key, (string)jsonData[key]);
            }
            return true;
        }
        catch (Exception)
        {
            if (MessageBox.Show("解析语言配置失败，请联系客服", "确认并退出", MessageBoxButton.OK, MessageBoxImage.Error) == MessageBoxResult.OK)
            {
                AppModule.CloseApp();
            }
        }

        return false;
    }


}//Class_end
