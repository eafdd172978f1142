/*
 * Runs the WPF application: every window is passed to localization once it loads, startup either
 * hands control to the updater and exits or shows a splash window as the main window, and themes
 * are swapped at runtime by replacing merged resource dictionaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using QuavaRix.Models;
using QuavaRix.Services;

namespace QuavaRix
{
    public partial class App : Application
    {
        public App()
        {
            // 自动汉化：注册全局事件，让每一个新产生的窗口在加载完成时都走一遍汉化流程
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, args) => {
                if (sender is Window w) LocalizationService.LocalizeWindowOnce(w);
            }));
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // 处理更新程序逻辑
            if (UpdateService.TryRunUpdater(e.Args))
            {
                // Shutdown happens before base.OnStartup, so no window is ever created when the
                // updater ran.
                Shutdown();
                return;
            }

            base.OnStartup(e);
            var splash = new SplashWindow();
            this.MainWindow = splash;
            splash.Show();
        }

        // 设置配置文件路径
        public static readonly string SettingsFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SWLite.ini");
        public static readonly Dictionary<string, string> PortLabels = new Dictionary<string, string>();

        public static void SwitchTheme(string themeName)
        {
            // Only the exact lowercase "dark" selects Dark; "Dark" or any other value gives Light.
            var uri = new Uri("Themes/" + (themeName == "dark" ? "Dark" : "Light") + ".xaml", UriKind.Relative);
            var newTheme = new ResourceDictionary { Source = uri };
            var dicts = Application.Current.Resources.MergedDictionaries;
            // Walking backwards keeps RemoveAt from shifting entries that have not yet been
            // checked.
            for (int i = dicts.Count - 1; i >= 0; i--)
            {
                var src = dicts[i].Source == null ? "" : dicts[i].Source.OriginalString;
                if (src.StartsWith("Themes/", StringComparison.OrdinalIgnoreCase))
                {
                    dicts.RemoveAt(i);
                }
            }
            // Index 0 gives the theme the lowest precedence, so any later merged dictionary with
            // the same key overrides it.
            dicts.Insert(0, newTheme);
        }
    }
}
