/*
 * Main window code-behind for a multi-device monitor. It reads an INI file into `AppSettings`,
 * arranges one `DevicePanel` per configured device in a one- or two-column grid, and writes the
 * settings back whenever something persistent changes. The fields `_settings`, `_deviceOrder`
 * (slot to device index) and `_panels` are shared by the loader, the saver, panel rebuilding and
 * drag-to-swap. Before any rebuild, the caller takes a history snapshot with `SaveHistories`,
 * because `RebuildPanels` discards the old panels. Header and bottom buttons, configurable
 * hotkeys, theme and language switching, the update banner and the close confirmation all act on
 * those panels.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using QuavaRix.Models;
using QuavaRix.Services;

namespace QuavaRix
{
    public partial class MainWindow : Window
    {
        /// <summary>Путь к INI-файлу настроек — общий для всех экземпляров автополигона.</summary>
        private static readonly string SettingsFile = App.SettingsFilePath;

        /// <summary>
        /// Current settings object; the settings dialog replaces it wholesale rather than editing
        /// it in place.
        /// </summary>
        private AppSettings _settings;
        /// <summary>
        /// Live panels in slot order: `_panels[i]` sits in grid slot i.
        /// </summary>
        private readonly List<DevicePanel> _panels = new List<DevicePanel>();
        /// <summary>
        /// Maps a slot to an index in `_settings.Devices`. After `NormalizeOrder` it is a
        /// permutation of 0..NumDevices-1; for example [1,0] shows the second device in the first
        /// slot.
        /// </summary>
        private List<int> _deviceOrder = new List<int>();
        /// <summary>
        /// Calibration table loaded once at startup, passed to every panel; its count appears in
        /// the status bar.
        /// </summary>
        private Dictionary<int, string> _calibrations;
        private bool _isDark = true;
        /// <summary>
        /// Set once closing has been confirmed, so a repeated Closing event returns early without
        /// prompting or saving again.
        /// </summary>
        private bool _closing;

        public MainWindow()
        {
            InitializeComponent();
            TbVersion.Text = " " + AppStrings.Version;

            // `LoadSettings` also fills `_deviceOrder` as a side effect, so it must run before
            // anything reads the order.
            _settings = LoadSettings();
            LocalizationService.SetLanguage(_settings.Language);
            UpdateLanguageFlag();
            // On first run the defaults just loaded are written out, so an INI file exists from
            // then on; `_settings` is already assigned on the previous line.
            if (!File.Exists(SettingsFile)) SaveSettings();
            _calibrations = CalibrationService.Load("TabDescr.ini");
            // Any theme value other than "light", including a misspelled one, selects the dark
            // theme.
            _isDark = _settings.Theme != "light";
            App.SwitchTheme(_isDark ? "dark" : "light");
            UpdateThemeButton();
            // Panels are created only after the first render. The banner appears only when
            // `UpdateService.Latest` is non-null and reports a program update.
            ContentRendered += (s, e) =>
            {
                RebuildPanels();
                UpdateBanner.Visibility = UpdateService.Latest?.IsProgramUpdateAvailable == true
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            };
        }

        // ------------------------------------------------------------------
        // Settings (INI)
        // ------------------------------------------------------------------
        private AppSettings LoadSettings()
        {
            // Any exception while reading or parsing falls through to the hard-coded single-device
            // defaults below.
            try
            {
                var ini = IniFile.Read(SettingsFile);
                var s = new AppSettings
                {
                    NMinutes = IniFile.GetInt(ini, "General", "NMinutes", 30),
                    UpdateInterval = IniFile.GetDouble(ini, "General", "UpdateInterval", 1.0),
                    NumDevices = IniFile.GetInt(ini, "General", "NumDevices", 1),
                    Theme = IniFile.Get(ini, "General", "Theme", "dark"),
                    Language = IniFile.Get(ini, "General", "Language", "ru-RU"),
                    CombineCharts = IniFile.GetBool(ini, "General", "CombineCharts", true),
                    ChartAutoMode = IniFile.GetBool(ini, "General", "ChartAutoMode", true),
                    WindowLeft = IniFile.GetDouble(ini, "General", "WindowLeft", double.NaN),
                    WindowTop = IniFile.GetDouble(ini, "General", "WindowTop", double.NaN),
                    WindowWidth = IniFile.GetDouble(ini, "General", "WindowWidth", 1390),
                    WindowHeight = IniFile.GetDouble(ini, "General", "WindowHeight", 880),
                    HkStartAll = IniFile.Get(ini, "General", "HkStartAll", "F5"),
                    HkStopAll = IniFile.Get(ini, "General", "HkStopAll", "F6"),
                    HkSettings = IniFile.Get(ini, "General", "HkSettings", "F4"),
                    HkExplorer = IniFile.Get(ini, "General", "HkExplorer", "Ctrl+E"),
                    HkTutorial = IniFile.Get(ini, "General", "HkTutorial", "F1"),
                    HkTheme = IniFile.Get(ini, "General", "HkTheme", "Ctrl+T"),
                    AutoReconnect = IniFile.GetBool(ini, "General", "AutoReconnect", true),
                    AutoReconnectDelaySec = IniFile.GetInt(ini, "General", "AutoReconnectDelaySec", 5),
                };
                // Clamps the device count to 1..8, so a stored 12 becomes 8 and 0 becomes 1; only
                // sections Device1..DeviceN are then read.
                s.NumDevices = Math.Max(1, Math.Min(8, s.NumDevices));
                // Each device comes from section "Device{i}", numbered from 1; a missing section
                // or key yields the defaults shown.
                for (int i = 1; i <= s.NumDevices; i++)
                {
                    var sec = $"Device{i}";
                    s.Devices.Add(new DeviceConfig
                    {
                        Name = IniFile.Get(ini, sec, "Name", $"Влагомер {i}"),
                        Port = IniFile.Get(ini, sec, "Port", ""),
                        BaudRate = IniFile.GetInt(ini, sec, "BaudRate", 19200),
                        StopBits = IniFile.GetInt(ini, sec, "StopBits", 1),
                        SlaveId = IniFile.GetInt(ini, sec, "SlaveId", 127),
                        AutoSavePath = IniFile.Get(ini, sec, "AutoSavePath", ""),
                        AutoSaveIntervalSeconds = IniFile.GetInt(ini, sec, "AutoSaveIntervalSeconds", 60),
                        AutoSaveEnabled = false, // always re-initiated
                        HumYMin = IniFile.GetDouble(ini, sec, "HumYMin", 0),
                        HumYMax = IniFile.GetDouble(ini, sec, "HumYMax", 100),
                        TempYMin = IniFile.GetDouble(ini, sec, "TempYMin", -40),
                        TempYMax = IniFile.GetDouble(ini, sec, "TempYMax", 80),
                        HumScaleMin = IniFile.GetDouble(ini, sec, "HumScaleMin", -10),
                        HumScaleMax = IniFile.GetDouble(ini, sec, "HumScaleMax", 110),
                        TempScaleMin = IniFile.GetDouble(ini, sec, "TempScaleMin", -50),
                        TempScaleMax = IniFile.GetDouble(ini, sec, "TempScaleMax", 90),
                    });
                }
                s.Normalize();
                // PanelOrder is a comma list of device indices. Non-numeric and negative entries
                // are dropped; "2, x,0" with three devices gives [2,0], which `NormalizeOrder`
                // completes to [2,0,1].
                var orderStr = IniFile.Get(ini, "General", "PanelOrder", "");
                _deviceOrder = NormalizeOrder(
                    orderStr.Split(',').Select(p => int.TryParse(p.Trim(), out int v) ? v : -1)
                                        .Where(v => v >= 0).ToList(),
                    s.NumDevices);
                return s;
            }
            catch { }
            // Fallback used when reading failed: one device, with every other field left at the
            // `AppSettings` and `DeviceConfig` defaults.
            var d = new AppSettings
            {
                NMinutes = 30,
                UpdateInterval = 1.0,
                NumDevices = 1,
                Theme = "dark",
                Language = "ru-RU",
                Devices = new List<DeviceConfig> { new DeviceConfig { Name = "Влагомер 1" } },
            };
            d.Normalize();
            // Rebuilds the order from scratch, so with one device it is just [0].
            _deviceOrder = NormalizeOrder(new List<int>(), d.NumDevices);
            return d;
        }

        /// <summary>
        /// Writes the whole settings state, including the current panel order, as INI text in the
        /// same section and key layout that `LoadSettings` reads.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                _settings.Normalize();
                // Invariant culture makes every decimal separator a dot, whatever the system
                // locale.
                var inv = CultureInfo.InvariantCulture;
                var sb = new StringBuilder();
                sb.AppendLine("[General]");
                sb.AppendLine($"NMinutes={_settings.NMinutes}");
                // Format "0.0#" keeps at least one decimal: 1 is written "1.0" and 2.5 is written
                // "2.5".
                sb.AppendLine($"UpdateInterval={_settings.UpdateInterval.ToString("0.0#", inv)}");
                sb.AppendLine($"NumDevices={_settings.NumDevices}");
                sb.AppendLine($"Theme={_settings.Theme}");
                sb.AppendLine($"Language={_settings.Language}");
                // `bool.ToString()` gives "True"/"False"; lowering gives "true"/"false".
                sb.AppendLine($"CombineCharts={_settings.CombineCharts.ToString().ToLower()}");
                sb.AppendLine($"ChartAutoMode={_settings.ChartAutoMode.ToString().ToLower()}");
                // An unsaved position stays NaN and is written with the invariant culture's NaN
                // text.
                sb.AppendLine($"WindowLeft={_settings.WindowLeft.ToString(inv)}");
                sb.AppendLine($"WindowTop={_settings.WindowTop.ToString(inv)}");
                sb.AppendLine($"WindowWidth={_settings.WindowWidth.ToString(inv)}");
                sb.AppendLine($"WindowHeight={_settings.WindowHeight.ToString(inv)}");
                sb.AppendLine($"HkStartAll={_settings.HkStartAll}");
                sb.AppendLine($"HkStopAll={_settings.HkStopAll}");
                sb.AppendLine($"HkSettings={_settings.HkSettings}");
                sb.AppendLine($"HkExplorer={_settings.HkExplorer}");
                sb.AppendLine($"HkTutorial={_settings.HkTutorial}");
                sb.AppendLine($"HkTheme={_settings.HkTheme}");
                sb.AppendLine($"AutoReconnect={_settings.AutoReconnect.ToString().ToLower()}");
                sb.AppendLine($"AutoReconnectDelaySec={_settings.AutoReconnectDelaySec}");
                // The order is saved as device indices; the load step above parses this list.
                sb.AppendLine($"PanelOrder={string.Join(",", _deviceOrder)}");
                // Sections are numbered i + 1, matching the Device{i} names `LoadSettings` reads
                // from 1.
                for (int i = 0; i < _settings.Devices.Count; i++)
                {
                    var d = _settings.Devices[i];
                    // Line breaks are removed from the name so it cannot spill onto a new INI line
                    // and be read as another key.
                    string safeName = (d.Name ?? "").Replace("\r", "").Replace("\n", "");
                    sb.AppendLine();
                    sb.AppendLine($"[Device{i + 1}]");
                    sb.AppendLine($"Name={safeName}");
                    sb.AppendLine($"Port={d.Port}");
                    sb.AppendLine($"BaudRate={d.BaudRate}");
                    sb.AppendLine($"StopBits={d.StopBits}");
                    sb.AppendLine($"SlaveId={d.SlaveId}");
                    sb.AppendLine($"AutoSavePath={d.AutoSavePath}");
                    sb.AppendLine($"AutoSaveIntervalSeconds={d.AutoSaveIntervalSeconds}");
                    // Written for completeness; `LoadSettings` ignores this key and always starts
                    // with auto-save off.
                    sb.AppendLine($"AutoSaveEnabled={d.AutoSaveEnabled.ToString().ToLower()}");
                    // Format "0.##" rounds to at most two decimals and drops trailing zeros: -40
                    // is written "-40" and 12.5 is written "12.5".
                    sb.AppendLine($"HumYMin={d.HumYMin.ToString("0.##", inv)}");
                    sb.AppendLine($"HumYMax={d.HumYMax.ToString("0.##", inv)}");
                    sb.AppendLine($"TempYMin={d.TempYMin.ToString("0.##", inv)}");
                    sb.AppendLine($"TempYMax={d.TempYMax.ToString("0.##", inv)}");
                    sb.AppendLine($"HumScaleMin={d.HumScaleMin.ToString("0.##", inv)}");
                    sb.AppendLine($"HumScaleMax={d.HumScaleMax.ToString("0.##", inv)}");
                    sb.AppendLine($"TempScaleMin={d.TempScaleMin.ToString("0.##", inv)}");
                    sb.AppendLine($"TempScaleMax={d.TempScaleMax.ToString("0.##", inv)}");
                }
                // Text goes to a temporary file first and is then copied over the real one, so a
                // failure while writing leaves the previous settings file untouched.
                var tmp = SettingsFile + ".tmp";
                File.WriteAllText(tmp, sb.ToString(), Encoding.UTF8);
                File.Copy(tmp, SettingsFile, true);
                // A leftover temporary file is harmless, so a failed delete is ignored.
                try { File.Delete(tmp); } catch { }
            }
            catch (Exception ex)
            {
                // Failures are only reported; the in-memory settings stay as they are and nothing
                // is rethrown.
                MessageBox.Show("Не удалось сохранить настройки:\n" + ex.Message, "Ошибка",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // ------------------------------------------------------------------
        // Panels
        // ------------------------------------------------------------------
        /// <summary>
        /// Собирает измерения всех активных панелей для переноса в новую компоновку.
        /// Ключ словаря — ФИЗИЧЕСКИЙ индекс прибора (его позиция в _settings.Devices),
        /// а НЕ индекс слота: они совпадают лишь до первой перестановки.
        /// Панели с пустой историей не включаются.
        /// </summary>
        private Dictionary<int, DevicePanel.MeasurePoint[]> SaveHistories()
        {
            var saved = new Dictionary<int, DevicePanel.MeasurePoint[]>();
            for (int i = 0; i < _panels.Count; i++)
            {
                // Slot i maps to its physical device through `_deviceOrder`. With order [1,0], the
                // history of the panel in slot 0 is stored under key 1. If the order is shorter
                // than the panel list, the slot number itself is used.
                int deviceIdx = i < _deviceOrder.Count ? _deviceOrder[i] : i;
                var hist = _panels[i].ExportHistory();
                if (hist.Length > 0) saved[deviceIdx] = hist;
            }
            return saved;
        }

        /// <param name="savedHistories">Снимок измерений, сделанный SaveHistories()
        /// ДО смены компоновки (закрытие настроек / перестановка панелей). После
        /// RebuildPanels() панели НОВЫЕ, и собирать из них было бы нечего. Ключ —
        /// физический индекс прибора.</param>
        private void RebuildPanels(Dictionary<int, DevicePanel.MeasurePoint[]> savedHistories = null)
        {
            // Old panels are invalidated before being dropped, and the grid is emptied so it can
            // be rebuilt from nothing.
            foreach (var old in _panels) old.Invalidate();
            _panels.Clear();
            PanelHost.Children.Clear();
            PanelHost.RowDefinitions.Clear();
            PanelHost.ColumnDefinitions.Clear();

            // The order is renormalized against the possibly changed device count. Going from 3
            // devices with [2,0,1] to 2 devices gives [0,1].
            _settings.Normalize();
            int n = _settings.NumDevices;
            _deviceOrder = NormalizeOrder(_deviceOrder, n);
            // A single device takes the full width; otherwise there are two columns and rows =
            // ceil(n/2), so 5 devices give 3 rows.
            int cols = n <= 1 ? 1 : 2;
            int rows = (int)Math.Ceiling(n / (double)cols);
            for (int c = 0; c < cols; c++)
                PanelHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (int r = 0; r < rows; r++)
                PanelHost.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            for (int slot = 0; slot < n; slot++)
            {
                // The slot shows the device at this physical index; the config and history both
                // follow the device, not the slot.
                int deviceIndex = _deviceOrder[slot];
                var panel = new DevicePanel();
                panel.Margin = new Thickness(6);
                panel.SlotIndex = slot;
                // The cache key is built from the physical index, so a device's stored history
                // stays with it when panels are reordered.
                panel.HistoryCacheKey = "Device" + (deviceIndex + 1);
                // `SaveSettings` is handed to the panel as a callback so panel-level edits can
                // persist the shared settings.
                panel.Initialize(_settings.Devices[deviceIndex], _calibrations, _settings, SaveSettings);
                panel.SwapWithSlotRequested += OnPanelSwapRequested;
                // История прибора из дискового кэша, не старше окна в NMinutes минут.
                DevicePanel.MeasurePoint[] cachedPoints = HistoryCacheService.Load(
                    panel.HistoryCacheKey,
                    DateTime.Now.AddMinutes(-_settings.NMinutes));

                DevicePanel.MeasurePoint[] carried;
                // Concatenating the snapshot after the cache is what lets `g.Last()` pick the
                // snapshot point for a duplicate time; the result is then sorted by time.
                if (savedHistories != null && savedHistories.TryGetValue(deviceIndex, out carried))
                {
                    // Объединяем кэш со снимком; при совпадении времени
                    // остаётся точка из снимка.
                    cachedPoints = cachedPoints.Concat(carried)
                        .GroupBy(p => p.Time).Select(g => g.Last())
                        .OrderBy(p => p.Time).ToArray();
                }
                panel.ImportHistory(cachedPoints);
                // Row-major placement. With 3 devices, slot 2 goes to row 1, column 0 and spans
                // both columns because the last row is not full.
                Grid.SetRow(panel, slot / cols);
                Grid.SetColumn(panel, slot % cols);
                if (slot == n - 1 && n % cols != 0) Grid.SetColumnSpan(panel, cols);
                PanelHost.Children.Add(panel);
                _panels.Add(panel);

                // Localization is queued at Loaded priority, so it runs after the panel's visual
                // tree has loaded rather than immediately.
                panel.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)(() =>
                {
                    LocalizationService.Localize(panel);
                }));
            }
            UpdateStatusBar();
        }

        // Перетаскивание панели на другую: меняем устройства в слотах местами
        // и пересобираем панели как при закрытии настроек.
        private void OnPanelSwapRequested(object sender, int fromSlot)
        {
            // The raising panel is the drop target: its own slot is the destination, and
            // `fromSlot` is the dragged panel's slot.
            var source = sender as DevicePanel;
            if (source == null) return;
            int toSlot = source.SlotIndex;
            if (fromSlot == toSlot || fromSlot < 0 || toSlot < 0) return;
            // Защита от гонки: пока пользователь двигал мышью, Settings могли открыть
            // с уменьшением NumDevices, и тогда _deviceOrder оказался короче.
            if (fromSlot >= _deviceOrder.Count || toSlot >= _deviceOrder.Count) return;
            // Снимок истории до пересоздания панелей.
            var saved = SaveHistories();
            int tmp = _deviceOrder[fromSlot];
            _deviceOrder[fromSlot] = _deviceOrder[toSlot];
            _deviceOrder[toSlot] = tmp;
            // The new order is persisted before the rebuild.
            SaveSettings();
            RebuildPanels(saved);
        }

        /// <summary>
        /// Keeps in-range indices, removes duplicates (the first occurrence stays), then appends
        /// the missing indices in ascending order. For example, [3,1,1] with n=3 becomes [1,0,2].
        /// The result is always a permutation of 0..n-1.
        /// </summary>
        private static List<int> NormalizeOrder(List<int> order, int n)
        {
            var result = order.Where(i => i >= 0 && i < n).Distinct().ToList();
            for (int i = 0; i < n; i++)
                if (!result.Contains(i)) result.Add(i);
            return result;
        }

        private void UpdateStatusBar()
        {
            string theme = LocalizationService.Get(_isDark ? "StatusDark" : "StatusLight");
            // The extra note appears only when no calibrations were loaded.
            string note = _calibrations.Count == 0 ? LocalizationService.Get("StatusNoCalibration") : "";
            TbStatus.Text = LocalizationService.Format("StatusFormat", _settings.NumDevices,
                _settings.NMinutes, _settings.UpdateInterval, theme, _calibrations.Count, note);
        }

        // ------------------------------------------------------------------
        // Header buttons
        // ------------------------------------------------------------------
        private void UpdateThemeButton()
        {
            // В тёмной теме показываем солнце (переключиться на светлую),
            // в светлой теме — луну (переключиться на тёмную).
            PathSun.Visibility = _isDark ? Visibility.Visible : Visibility.Collapsed;
            TbMoon.Visibility = _isDark ? Visibility.Collapsed : Visibility.Visible;
            // A resource reference rather than a fixed string lets the tooltip follow resource
            // changes, such as a language switch.
            BtnTheme.SetResourceReference(FrameworkElement.ToolTipProperty,
                _isDark ? "TipThemeDark" : "TipThemeLight");
        }

        private void BtnLanguage_Click(object sender, RoutedEventArgs e)
        {
            // Opens the language menu anchored under the button.
            LanguageMenu.PlacementTarget = BtnLanguage;
            LanguageMenu.IsOpen = true;
        }

        private void LanguageMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var item = sender as MenuItem;
            // If the sender is not a MenuItem, the language falls back to "ru-RU"; otherwise the
            // item's Tag names the language.
            LocalizationService.SetLanguage(item == null ? "ru-RU" : item.Tag as string);
            // The value stored is what the service reports as current, not the raw tag.
            _settings.Language = LocalizationService.CurrentLanguage;
            foreach (var p in _panels)
            {
                LocalizationService.Localize(p);
                // Each panel is relocalized through the service and then refreshes its own
                // language-dependent content.
                p.RefreshLanguage();
            }
            UpdateLanguageFlag();
            // The theme tooltip is refreshed too, since its text is language-dependent.
            UpdateThemeButton();
            UpdateStatusBar();
            SaveSettings();
        }

        private void UpdateLanguageFlag()
        {
            var lang = _settings == null ? "ru-RU" : _settings.Language;
            FlagRu.Visibility = lang == "ru-RU" ? Visibility.Visible : Visibility.Collapsed;
            FlagEn.Visibility = lang == "en-US" ? Visibility.Visible : Visibility.Collapsed;
            // A language other than these three shows no flag.
            FlagZh.Visibility = lang == "zh-CN" ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BtnTheme_Click(object sender, RoutedEventArgs e)
        {
            // Only the stored choice changes here; the theme itself is applied midway through the
            // animation.
            _isDark = !_isDark;
            _settings.Theme = _isDark ? "dark" : "light";
            _SwitchThemeAnimated();
        }

        private void _SwitchThemeAnimated()
        {
            // Fades the window out over 160 ms, swaps theme resources while it is invisible, then
            // fades back in. The settings are saved only after the swap.
            var fadeOut = new DoubleAnimation(1, 0, new Duration(TimeSpan.FromMilliseconds(160)));
            fadeOut.Completed += (s, e) =>
            {
                App.SwitchTheme(_settings.Theme);
                UpdateThemeButton();
                UpdateStatusBar();
                foreach (var p in _panels)
                    p.RefreshTheme();
                SaveSettings();
                var fadeIn = new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(160)));
                // Starting a new animation on Opacity replaces the finished fade-out, so opacity
                // returns to 1.
                BeginAnimation(OpacityProperty, fadeIn);
            };
            BeginAnimation(OpacityProperty, fadeOut);
        }

        // ------------------------------------------------------------------
        // Global hotkeys
        // ------------------------------------------------------------------
        private void _ApplyHotKeys()
        {
            // All window-level input and command bindings are cleared, including any set
            // elsewhere. Reapplying after a settings change therefore does not leave stale keys
            // behind.
            InputBindings.Clear();
            CommandBindings.Clear();

            // The click handlers are called with null arguments; none of them read sender or e.
            _AddHotKey(_settings.HkStartAll, (s, e) => BtnStartAll_Click(null, null));
            _AddHotKey(_settings.HkStopAll, (s, e) => BtnStopAll_Click(null, null));
            _AddHotKey(_settings.HkSettings, (s, e) => BtnSettings_Click(null, null));
            _AddHotKey(_settings.HkExplorer, (s, e) => BtnExploreAutoRecord_Click(null, null));
            _AddHotKey(_settings.HkTutorial, (s, e) => MnuTutorial_Click(null, null));
            _AddHotKey(_settings.HkTheme, (s, e) => BtnTheme_Click(null, null));
        }

        private void _AddHotKey(string hkStr, ExecutedRoutedEventHandler handler)
        {
            if (string.IsNullOrWhiteSpace(hkStr)) return;
            try
            {
                // The last '+'-separated part is the key and earlier parts are modifiers. "Ctrl+E"
                // gives key E with Control. Key names are matched case-insensitively, so "f5"
                // works. Unknown modifier words are ignored.
                var parts = hkStr.Split('+');
                var keyStr = parts[parts.Length - 1].Trim();
                var key = (Key)Enum.Parse(typeof(Key), keyStr, true);
                ModifierKeys mods = ModifierKeys.None;
                for (int i = 0; i < parts.Length - 1; i++)
                {
                    switch (parts[i].Trim().ToLowerInvariant())
                    {
                        case "ctrl": mods |= ModifierKeys.Control; break;
                        case "alt": mods |= ModifierKeys.Alt; break;
                        case "shift": mods |= ModifierKeys.Shift; break;
                    }
                }
                // Each hotkey gets its own `RoutedCommand`, linking the key gesture to its
                // handler. An unparsable key name throws, and the catch below skips that hotkey.
                var cmd = new RoutedCommand();
                CommandBindings.Add(new CommandBinding(cmd, handler));
                InputBindings.Add(new KeyBinding(cmd, key, mods));
            }
            catch { }
        }

        // ------------------------------------------------------------------
        // Bottom buttons
        // ------------------------------------------------------------------
        private void BtnStartAll_Click(object sender, RoutedEventArgs e)
        {
            // Starts polling on every panel in slot order.
            foreach (var p in _panels)
                p.StartPolling();
        }

        private void BtnStopAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var p in _panels)
                p.StopPolling();
        }

        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            // Polling is stopped before the dialog opens. It is not restarted here, so after a
            // cancelled dialog the panels stay stopped.
            foreach (var p in _panels) p.StopPolling();
            // Снимок истории делается ДО диалога: после сохранения настроек
            // панели пересоздаются, и история переносится по физическому индексу прибора.
            var saved = SaveHistories();
            var dlg = new SettingsWindow(_settings) { Owner = this };
            bool? ok = dlg.ShowDialog();
            // On cancel, or when no result is returned, the old settings and panels remain as they
            // were.
            if (ok == true && dlg.ResultSettings != null)
            {
                _settings = dlg.ResultSettings;
                SaveSettings();
                // Hotkeys are reapplied because the dialog may have changed their strings.
                _ApplyHotKeys();
                RebuildPanels(saved);
            }
        }

        private void BtnAutoSaveAll_Click(object sender, RoutedEventArgs e)
        {
            // With no panels, nothing can be configured, so the user is told and the method
            // returns.
            if (_panels.Count == 0)
            {
                MessageBox.Show("Нет добавленных приборов.", "Авто-запись (все)",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Opens each panel's auto-save dialog in turn. With 3 panels the buttons read "(1/3)",
            // "(2/3)" and then "Готово". A false return stops the chain.
            for (int i = 0; i < _panels.Count; i++)
            {
                bool isLast = (i == _panels.Count - 1);
                int index = i + 1;
                string doneBtnText = isLast
                    ? "✔  Готово"
                    : $"Далее  →  ({index}/{_panels.Count})";
                if (!_panels[i].OpenAutoSaveDialog(this, doneBtnText, false)) break;
            }
        }

        private void BtnExploreAutoRecord_Click(object sender, RoutedEventArgs e)
        {
            // Opened modeless, so the main window stays usable.
            new AutoRecordExplorerWindow { Owner = this }.Show();
        }

        private void BtnProperties_Click(object sender, RoutedEventArgs e)
        {
            PropertiesPopup.PlacementTarget = BtnProperties;
            PropertiesPopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            PropertiesPopup.IsOpen = true;
        }

        private void BtnDismissUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Hides the banner for this session only; it is evaluated again on the next start.
            UpdateBanner.Visibility = Visibility.Collapsed;
        }

        private async void BtnInstallUpdate_Click(object sender, RoutedEventArgs e)
        {
            var info = UpdateService.Latest;
            if (info == null) return;
            // The banner is disabled while downloading, so repeated clicks cannot start a second
            // install.
            UpdateBanner.IsEnabled = false;
            bool ok = await UpdateService.DownloadAndInstallAsync(info);
            if (ok)
            {
                // Останавливаем опросы, чтобы порты освободились перед закрытием
                foreach (var p in _panels)
                    p.StopPolling();
                Application.Current.Shutdown();
            }
            else
            {
                // On failure the banner is re-enabled so the user can retry.
                UpdateBanner.IsEnabled = true;
                MessageBox.Show(
                    LocalizationService.Get("UpdateInstallFailed"),
                    LocalizationService.Get("UpdateTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void MnuTutorial_Click(object sender, RoutedEventArgs e)
        {
            PropertiesPopup.IsOpen = false;
            // Launch receives two callbacks: one opens the settings window and runs its tutorial,
            // the other does the same for the record explorer.
            TutorialPanel.Launch(this, _panels, _isDark,
                () =>
                {
                    var sw = new SettingsWindow(_settings) { Owner = this };
                    EventHandler swHandler = null;
                    swHandler = (s2, e2) =>
                    {
                        // The handler unsubscribes itself, so the tutorial starts only on the
                        // first render; the tutorial's finish callback closes the window.
                        sw.ContentRendered -= swHandler;
                        sw.LaunchTutorial(_isDark, () => sw.Close());
                    };
                    sw.ContentRendered += swHandler;
                    // `ShowDialog` blocks until the tutorial closes the settings window.
                    sw.ShowDialog();
                },
                () =>
                {
                    var ew = new AutoRecordExplorerWindow { Owner = this };
                    // Обучение запускаем после первой отрисовки окна,
                    // иначе подсвечиваемые элементы ещё не на месте.
                    EventHandler ewHandler = null;
                    ewHandler = (s2, e2) =>
                    {
                        ew.ContentRendered -= ewHandler;
                        ew.LaunchTutorial(_isDark, () => ew.Close());
                    };
                    ew.ContentRendered += ewHandler;
                    // Modal, like the settings step, so control returns to the caller only after
                    // the explorer is closed.
                    ew.ShowDialog();
                });
        }

        private void MnuWebsite_Click(object sender, RoutedEventArgs e)
        {
            PropertiesPopup.IsOpen = false;
            // Opens the link through the shell's default handler; any failure to start it is
            // ignored.
            try { Process.Start(new ProcessStartInfo("https://vendor.example/software") { UseShellExecute = true }); }
            catch { }
        }

        private void MnuAbout_Click(object sender, RoutedEventArgs e)
        {
            PropertiesPopup.IsOpen = false;
            new AboutWindow { Owner = this }.ShowDialog();
        }

        // ------------------------------------------------------------------
        // Window controls
        // ------------------------------------------------------------------
        private void BtnMinimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void BtnMaximize_Click(object sender, RoutedEventArgs e)
        {
            // Toggles between maximized and normal.
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        // Элементы окна, которые подсвечивает панель обучения (TutorialOverlay).
        internal System.Windows.Controls.Button TutStartAll   { get { return BtnStartAll; } }
        internal System.Windows.Controls.Button TutStopAll    { get { return BtnStopAll; } }
        internal System.Windows.Controls.Button TutSettings   { get { return BtnSettings; } }
        internal System.Windows.Controls.Button TutTheme      { get { return BtnTheme; } }
        internal System.Windows.Controls.Border TutStatusBar  { get { return StatusBarBorder; } }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // A NaN position means none was ever saved, so the XAML defaults are kept. Size is
            // restored only together with the position.
            if (!double.IsNaN(_settings.WindowLeft) && !double.IsNaN(_settings.WindowTop))
            {
                var wa = SystemParameters.WorkArea;
                // The position is clamped so at least 200 px horizontally and 100 px vertically
                // remain inside the work area. On a 1920-wide area, a saved left of 2500 becomes
                // 1720.
                Left = Math.Max(wa.Left, Math.Min(_settings.WindowLeft, wa.Right - 200));
                Top = Math.Max(wa.Top, Math.Min(_settings.WindowTop, wa.Bottom - 100));
                // Size is limited to the work area but never below 900×600.
                Width = Math.Max(900, Math.Min(_settings.WindowWidth, wa.Width));
                Height = Math.Max(600, Math.Min(_settings.WindowHeight, wa.Height));
            }
            // Hotkeys are first applied here, after the window has loaded.
            _ApplyHotKeys();
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            // StateChanged can fire before the named XAML elements are assigned.
            if (TextMaximize == null) return; // элементы XAML ещё не подключены
            TextMaximize.Text = WindowState == WindowState.Maximized ? "❐" : "□";
            BtnMaximize.ToolTip = WindowState == WindowState.Maximized ? "Восстановить" : "Развернуть";
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_closing) return;
            // The user is asked for confirmation only when some panel is auto-saving; No is the
            // default button.
            if (_panels.Any(p => p.IsAutoSaveActive))
            {
                var r = MessageBox.Show("Активна авто-запись данных в одном или нескольких приборах.\n\n" +
                    "Закрыть приложение?", "Подтверждение закрытия",
                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
                if (r != MessageBoxResult.Yes) { e.Cancel = true; return; }
            }
            _closing = true;
            // When maximized or minimized, `RestoreBounds` supplies the normal-state rectangle, so
            // the next start restores a normal-sized window.
            if (WindowState == WindowState.Normal)
            {
                _settings.WindowLeft = Left;
                _settings.WindowTop = Top;
                _settings.WindowWidth = Width;
                _settings.WindowHeight = Height;
            }
            else
            {
                _settings.WindowLeft = RestoreBounds.Left;
                _settings.WindowTop = RestoreBounds.Top;
                _settings.WindowWidth = RestoreBounds.Width;
                _settings.WindowHeight = RestoreBounds.Height;
            }
            // Panels are invalidated before the final save.
            foreach (var p in _panels) p.Invalidate();
            SaveSettings();
        }
    }
}
