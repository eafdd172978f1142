/*
 * Builds a modal settings dialog in code. It has one general tab plus one tab per device, and each
 * tab is a two-column grid filled row by row by small helpers. The constructor keeps the incoming
 * AppSettings as a read-only source of initial values and builds all tabs once. The controls that
 * matter are kept in fields, and for devices in a list of DeviceFieldSet in tab order. On save,
 * the handler reads those controls back and parses each value with fallbacks. It copies the
 * untouched settings from the original and publishes a new AppSettings through ResultSettings
 * before closing with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using QuavaRix.Models;
using QuavaRix.Services;

namespace QuavaRix
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Stays null until a save succeeds. It is assigned just before DialogResult is set to
        /// true, so a caller should read it only when ShowDialog returned true.
        /// </summary>
        public AppSettings ResultSettings { get; private set; }

        /// <summary>
        /// Settings passed to the constructor; the shown code only reads them, for initial control
        /// values and for every field this dialog does not edit.
        /// </summary>
        private readonly AppSettings _current;

        /// <summary>
        /// Device-count combo; its Text is parsed with int.Parse on save, so an empty selection
        /// makes the save fail with an error box.
        /// </summary>
        private ComboBox _cbNumDevices;
        /// <summary>
        /// Hotkey inputs keep raw text; the only processing on save is Trim, so any format check
        /// happens wherever the settings are consumed.
        /// </summary>
        private TextBox  _tbHkStartAll, _tbHkStopAll, _tbHkSettings, _tbHkExplorer, _tbHkTutorial, _tbHkTheme;

        // —— Поля авто-переподключения ——
        private CheckBox _cbAutoReconnect;
        /// <summary>
        /// Parsed on save with a fallback of 5 when the text is not an integer.
        /// </summary>
        private TextBox  _tbAutoReconnectDelay;

        // Поля в фиксированном порядке: Name, Port, BaudRate, StopBits, SlaveId, AutoSavePath, AutoSaveIntervalSec, HumYMin, HumYMax, TempYMin, TempYMax
        private class DeviceFieldSet
        {
            /// <summary>
            /// One instance per device tab; its index in _deviceFields equals the device index in
            /// both the original and the resulting Devices list.
            /// </summary>
            public TextBox    Name, SlaveId;
            public ComboBox   Port, BaudRate, StopBits;
            public TextBox    AutoSavePath, AutoSaveIntervalSec;
            public TextBox    HumYMin, HumYMax, TempYMin, TempYMax;   // пределы Y-осей
        }
        /// <summary>
        /// Cleared and refilled by _BuildTabs; entry i belongs to tab i+1, because tab 0 is the
        /// general tab.
        /// </summary>
        private readonly List<DeviceFieldSet> _deviceFields = new List<DeviceFieldSet>();

        // —— Доступ к элементам UI для тьюториала ——
        internal FrameworkElement TutTabControl => TabMain;
        internal FrameworkElement TutNumDevices => _cbNumDevices;
        internal FrameworkElement TutHkStartAll => _tbHkStartAll;
        internal FrameworkElement TutAutoRecon  => _cbAutoReconnect;

        // Поля первого прибора
        internal FrameworkElement TutDeviceName  => _deviceFields.Count > 0 ? _deviceFields[0].Name         : null;
        internal FrameworkElement TutDevicePort  => _deviceFields.Count > 0 ? _deviceFields[0].Port         : null;
        internal FrameworkElement TutHumYMin     => _deviceFields.Count > 0 ? _deviceFields[0].HumYMin      : null;
        internal FrameworkElement TutAutoSave    => _deviceFields.Count > 0 ? _deviceFields[0].AutoSavePath : null;
        internal FrameworkElement TutBtnSave     => BtnSave;

        /// <summary>
        /// InitializeComponent must run before _BuildTabs, because TabMain and BtnSave come from
        /// the XAML part of this partial class.
        /// </summary>
        public SettingsWindow(AppSettings current)
        {
            InitializeComponent();
            _current   = current;
            Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["BgBrush"];
            _BuildTabs();
        }

        /// <summary>
        /// Delegates entirely to TutOverlay, passing this window so the overlay can reach the Tut*
        /// properties; onComplete is forwarded unchanged.
        /// </summary>
        public void LaunchTutorial(bool isDark = false, System.Action onComplete = null)
        {
            TutOverlay.LaunchForSettings(this, isDark, onComplete);
        }

        /// <summary>
        /// Clearing both TabMain and _deviceFields first keeps the tabs and the field list in step
        /// if this runs again. The number of device tabs follows _current.NumDevices, not the
        /// combo, so changing the count takes effect only after saving.
        /// </summary>
        private void _BuildTabs()
        {
            TabMain.Items.Clear();
            _deviceFields.Clear();
            var tab0 = _MakeTab("⚙  Общие");
            var g0   = _SettingsGrid();
            // Обёртка в ScrollViewer — нужна для вертикальной прокрутки
            tab0.Content = new ScrollViewer { Content = g0, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

            // Row counter for the general grid. Each label call uses r without incrementing, and
            // the control after it uses r++, so a label and its control share one row.
            int r = 0;
            _AddLabel(g0, r, "Количество влагомеров:");
            // Items are the strings "1" to "8". A stored count outside that range matches no item,
            // which leaves the combo empty, and saving then fails in int.Parse.
            _cbNumDevices = _AddCombo(g0, r++, Enumerable.Range(1,8).Select(i=>i.ToString()).ToArray(), _current.NumDevices.ToString());
            _AddTip(g0, r++, "ℹ  После смены числа приборов интерфейс перестраивается.\n   Все активные подключения остановятся.");
            _AddSeparator(g0, r++);
            _AddLabel(g0, r, "Авто-переподключение:");
            _cbAutoReconnect = _AddCheckBox(g0, r++, _current.AutoReconnect);
            _AddLabel(g0, r, "Задержка переподкл. (сек):");
            _tbAutoReconnectDelay = _AddRow(g0, r++, "", _current.AutoReconnectDelaySec.ToString());
            _AddTip(g0, r++, "ℹ  При потере связи прибор автоматически пробует переподключиться\n   после указанного числа неудачных опросов подряд.");
            _AddSeparator(g0, r++);
            _AddTip(g0, r++, "Горячие клавиши (напр.: F5, Ctrl+E, Alt+S):");
            // The ?? defaults apply only when the stored hotkey is null. An empty stored string
            // stays empty, which the tip below treats as a disabled hotkey.
            _tbHkStartAll  = _AddRow(g0, r++, "Запустить все:",        _current.HkStartAll  ?? "F5");
            _tbHkStopAll   = _AddRow(g0, r++, "Остановить все:",      _current.HkStopAll   ?? "F6");
            _tbHkSettings  = _AddRow(g0, r++, "Открыть настройки:",   _current.HkSettings  ?? "F4");
            _tbHkExplorer  = _AddRow(g0, r++, "Открыть авто-запись:", _current.HkExplorer  ?? "Ctrl+E");
            _tbHkTutorial  = _AddRow(g0, r++, "Обучение:",           _current.HkTutorial  ?? "F1");
            _tbHkTheme     = _AddRow(g0, r++, "Переключить тему:",   _current.HkTheme     ?? "Ctrl+T");
            _AddTip(g0, r++, "ℹ  Оставьте поле пустым чтобы отключить горячую клавишу.\n   Формат: F1..F12, Ctrl+X, Alt+X, Shift+X или их комбинации.");
            _AddSeparator(g0, r++);
            _AddLabel(g0, r, "Обновление программы:");
            _AddUpdateButton(g0, r++);
            _AddTip(g0, r++, "ℹ  Проверяет программу и TabDescr.ini независимо друг от друга.");
            _AddSeparator(g0, r++);
            _AddSiteBlock(g0, r++);
            TabMain.Items.Add(tab0);

            // Port names are read once and shared by every device tab. A port plugged in while the
            // dialog is open does not appear until the window is rebuilt.
            var ports = SerialPort.GetPortNames();
            for (int i = 0; i < _current.NumDevices; i++)
            {
                // Device slots beyond the stored list get a fresh DeviceConfig named by position;
                // with two stored devices and NumDevices 3, i = 2 gives "Влагомер 3".
                DeviceConfig d = _current.Devices.Count > i ? _current.Devices[i] : new DeviceConfig { Name = $"Влагомер {i+1}" };
                var tab = _MakeTab($"  {d.Name}");
                var grid = _SettingsGrid();
                tab.Content = new ScrollViewer { Content = grid, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

                int row = 0;
                var fs = new DeviceFieldSet();   // держим в фиксированном порядке полей

                fs.Name = _AddRow(grid, row++, "Название прибора:", d.Name);
                _AddLabel(grid, row, "COM Порт:");
                // If the stored port is not among the current port names, the combo opens with no
                // selection.
                fs.Port = _AddCombo(grid, row++, ports, d.Port);
                _AddLabel(grid, row, "Скорость (бод):");
                // A stored baud rate outside these six values leaves the combo unselected; on save
                // that null item falls back to "19200".
                fs.BaudRate = _AddCombo(grid, row++, new[]{"4800","9600","19200","38400","57600","115200"}, d.BaudRate.ToString());
                _AddLabel(grid, row, "Стоп-биты:");
                fs.StopBits = _AddCombo(grid, row++, new[]{"1","2"}, d.StopBits.ToString());
                fs.SlaveId = _AddRow(grid, row++, "Адрес:", d.SlaveId.ToString());
                _AddTip(grid, row++, "Стандартный = 127");
                _AddSeparator(grid, row++);
                // Formatted with "0.##" in invariant culture, so 12.345 shows as "12.35" and 50 as
                // "50". The dot separator round-trips through the save parser, which also accepts
                // a comma.
                fs.HumYMin  = _AddRow(grid, row++, "Влажность — нижний предел (%):",    d.HumYMin.ToString("0.##",  System.Globalization.CultureInfo.InvariantCulture));
                fs.HumYMax  = _AddRow(grid, row++, "Влажность — верхний предел (%):",   d.HumYMax.ToString("0.##",  System.Globalization.CultureInfo.InvariantCulture));
                fs.TempYMin = _AddRow(grid, row++, "Температура — нижний предел (°C):", d.TempYMin.ToString("0.##",  System.Globalization.CultureInfo.InvariantCulture));
                fs.TempYMax = _AddRow(grid, row++, "Температура — верхний предел (°C):",d.TempYMax.ToString("0.##",  System.Globalization.CultureInfo.InvariantCulture));
                _AddTip(grid, row++, "ℹ  Когда показания выходят за эти пределы — панель прибора мигает красным.\n   Они также задают границы осей Y на графике.");
                _AddSeparator(grid, row++);
                fs.AutoSavePath        = _AddRow(grid, row++, "Авто-запись (путь CSV):",  d.AutoSavePath ?? "");
                fs.AutoSaveIntervalSec = _AddRow(grid, row++, "Интервал записи (сек):",  d.AutoSaveIntervalSeconds.ToString());
                _AddTip(grid, row++, "ℹ  Оставьте путь пустым чтобы отключить авто-запись.\n   Путь также можно задать кнопкой 💾 на панели прибора.");
                // Added only after every field is set, so the list position matches the tab just
                // built.
                _deviceFields.Add(fs);

                TabMain.Items.Add(tab);
            }
        }

        /// <summary>
        /// Any exception in the block is reported as an invalid value. The window then stays open
        /// and ResultSettings keeps its previous value.
        /// </summary>
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The combo is not editable, so Text is the selected item or empty; an empty value
                // throws FormatException here. The combo items cannot be zero or less, but the
                // check also covers other text.
                int num = int.Parse(_cbNumDevices.Text);
                if (num <= 0) throw new ArgumentException("Значения должны быть > 0");

                var inv = System.Globalization.CultureInfo.InvariantCulture;

                // Задержка авто-переподключения: парсим и зажимаем в [1, 60] сек.
                int autoReconnectDelaySec =
                    !int.TryParse(_tbAutoReconnectDelay?.Text?.Trim() ?? "5", out var rDelay)
                    ? 5
                    : Math.Max(1, Math.Min(60, rDelay));

                // Only the device count, auto-reconnect and hotkeys come from the general tab.
                // Window geometry, theme, language and chart options are copied from _current
                // unchanged.
                var result = new AppSettings
                {
                    NMinutes                = _current.NMinutes,
                    UpdateInterval          = _current.UpdateInterval,
                    NumDevices              = num,
                    Theme                   = _current.Theme,
                    Language                = _current.Language,
                    CombineCharts           = _current.CombineCharts,
                    ChartAutoMode           = _current.ChartAutoMode,
                    WindowLeft              = _current.WindowLeft,
                    WindowTop               = _current.WindowTop,
                    WindowWidth             = _current.WindowWidth,
                    WindowHeight            = _current.WindowHeight,
                    AutoReconnect           = _cbAutoReconnect?.IsChecked ?? true,
                    AutoReconnectDelaySec   = autoReconnectDelaySec,
                    HkStartAll              = _tbHkStartAll?.Text?.Trim() ?? "F5",
                    HkStopAll               = _tbHkStopAll?.Text?.Trim()  ?? "F6",
                    HkSettings              = _tbHkSettings?.Text?.Trim() ?? "F4",
                    HkExplorer              = _tbHkExplorer?.Text?.Trim() ?? "Ctrl+E",
                    HkTutorial              = _tbHkTutorial?.Text?.Trim() ?? "F1",
                    HkTheme                = _tbHkTheme?.Text?.Trim()    ?? "Ctrl+T",
                };

                // The loop covers the tabs that were built, which number _current.NumDevices, not
                // the new num. The padding and truncation after the loop reconcile the two counts.
                for (int i = 0; i < _deviceFields.Count; i++)
                {
                    var f = _deviceFields[i];
                    // The chart scales are edited on the panel card, not here, so they are kept.
                    DeviceConfig old = _current.Devices.Count > i ? _current.Devices[i] : new DeviceConfig();
                    // Unparsable text gives 60, and parsed values are raised to at least 1; "0"
                    // and "-5" both become 1, and "30" stays 30.
                    int saveInterval = int.TryParse(f.AutoSaveIntervalSec?.Text?.Trim() ?? "60", out var iv) ? Math.Max(1, iv) : 60;
                    // Commas become dots before an invariant parse, so "12,5" reads as 12.5.
                    // Unparsable text falls back to 0, 100, -40 and 80 for the four limits; these
                    // fallbacks are not used for the ?? branch alone.
                    double humYMin  = double.TryParse((f.HumYMin?.Text  ?? "0"  ).Replace(',', '.'), System.Globalization.NumberStyles.Any, inv, out var hmin) ? hmin : 0;
                    double humYMax  = double.TryParse((f.HumYMax?.Text  ?? "100").Replace(',', '.'), System.Globalization.NumberStyles.Any, inv, out var hmax) ? hmax : 100;
                    double tempYMin = double.TryParse((f.TempYMin?.Text ?? "-40").Replace(',', '.'), System.Globalization.NumberStyles.Any, inv, out var tmin) ? tmin : -40;
                    double tempYMax = double.TryParse((f.TempYMax?.Text ?? "80" ).Replace(',', '.'), System.Globalization.NumberStyles.Any, inv, out var tmax) ? tmax : 80;
                    result.Devices.Add(new DeviceConfig
                    {
                        Name                      = f.Name.Text.Trim(),
                        // A stored port that is not present now has no item to select, and is kept.
                        Port                      = f.Port.SelectedItem as string ?? old.Port ?? string.Empty,
                        BaudRate                  = int.TryParse(f.BaudRate.SelectedItem as string ?? "19200", out int baud) ? baud : 19200,
                        StopBits                  = int.TryParse(f.StopBits.SelectedItem as string ?? "1", out int sb) ? sb : 1,
                        SlaveId                   = int.TryParse(f.SlaveId.Text, out int sid) ? sid : 127,
                        AutoSavePath              = f.AutoSavePath?.Text?.Trim() ?? "",
                        AutoSaveIntervalSeconds   = saveInterval,
                        AutoSaveEnabled           = old.AutoSaveEnabled,
                        HumYMin                   = humYMin,
                        HumYMax                   = humYMax,
                        TempYMin                  = tempYMin,
                        TempYMax                  = tempYMax,
                        HumScaleMin               = old.HumScaleMin,
                        HumScaleMax               = old.HumScaleMax,
                        TempScaleMin              = old.TempScaleMin,
                        TempScaleMax              = old.TempScaleMax,
                    });
                }
                // Pads when the new count exceeds the tabs edited. With 2 tabs and num 4, it
                // appends "Влагомер 3" and "Влагомер 4", both with DeviceConfig defaults.
                while (result.Devices.Count < num)
                    result.Devices.Add(new DeviceConfig { Name = $"Влагомер {result.Devices.Count+1}" });
                // Trims when the new count is smaller. With 4 tabs and num 2, only the first two
                // devices are kept, and edits made on the other tabs are dropped.
                result.Devices = result.Devices.Take(num).ToList();

                // ResultSettings must be set before DialogResult, because setting DialogResult
                // ends a ShowDialog call. That requires this window to have been shown with
                // ShowDialog.
                ResultSettings = result;
                DialogResult   = true;
                Close();
            }
            catch (Exception ex)
            {
                // The exception message is shown as-is under a generic invalid-value heading.
                MessageBox.Show($"Неверное значение:\n{ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The header text goes through LocalizationService.Translate, and brushes are looked up
        /// from application resources each time a tab is made.
        /// </summary>
        private TabItem _MakeTab(string header) => new TabItem
        {
            Header     = new TextBlock {
                Text       = LocalizationService.Translate(header),
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize   = 13,
                Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["TextBrush"]
            },
            // Фон вкладки — в цвет панели.
            Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["PanelBrush"]
        };

        /// <summary>
        /// Column 0 is a fixed 240 px for labels, and column 1 takes the remaining width for
        /// inputs. There are no rows at first; each helper adds them on demand through _EnsureRows.
        /// </summary>
        private Grid _SettingsGrid()
        {
            var g = new Grid { Margin = new Thickness(12, 8, 12, 8) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            return g;
        }

        /// <summary>
        /// Places a translated label in column 0 without advancing the row. The caller puts the
        /// matching control in column 1 of the same row.
        /// </summary>
        private void _AddLabel(Grid grid, int row, string text)
        {
            _EnsureRows(grid, row);
            var tb = new TextBlock { Text = LocalizationService.Translate(text), FontFamily = new System.Windows.Media.FontFamily("Segoe UI"), FontSize = 14, Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["TextBrush"], Margin = new Thickness(0,10,8,0), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(tb, row); Grid.SetColumn(tb, 0);
            grid.Children.Add(tb);
        }

        /// <summary>
        /// Adds a label and a text box on one row and returns the box so the caller can read it on
        /// save. The value is shown untranslated, and calling _EnsureRows a second time is
        /// harmless.
        /// </summary>
        private TextBox _AddRow(Grid grid, int row, string label, string value)
        {
            _AddLabel(grid, row, label);
            _EnsureRows(grid, row);
            var tb = new TextBox { Text=value, FontFamily=new System.Windows.Media.FontFamily("Consolas"),
                FontSize=14, Background=(System.Windows.Media.Brush)System.Windows.Application.Current.Resources["Card2Brush"], Foreground=(System.Windows.Media.Brush)System.Windows.Application.Current.Resources["TextBrush"],
                BorderBrush=(System.Windows.Media.Brush)System.Windows.Application.Current.Resources["Border2Brush"], BorderThickness=new Thickness(1), Padding=new Thickness(6,4,6,4), Margin=new Thickness(0,10,0,0), CaretBrush=(System.Windows.Media.Brush)System.Windows.Application.Current.Resources["TextBrush"]
            };
            Grid.SetRow(tb, row); Grid.SetColumn(tb, 1);
            grid.Children.Add(tb);
            return tb;
        }

        /// <summary>
        /// Selection is matched by equality between the selected string and the items. A value with
        /// no match leaves the combo empty, and because it is not editable, its Text is then empty
        /// too.
        /// </summary>
        private ComboBox _AddCombo(Grid grid, int row, string[] items, string selected)
        {
            _EnsureRows(grid, row);
            var cb = new ComboBox { ItemsSource=items, SelectedItem=selected, IsEditable=false, FontFamily=new System.Windows.Media.FontFamily("Consolas"), FontSize=14, Margin=new Thickness(0,10,0,0),
                                    Style=(System.Windows.Style)System.Windows.Application.Current.Resources["FlatComboBox"] };
            Grid.SetRow(cb, row); Grid.SetColumn(cb, 1);
            grid.Children.Add(cb);
            return cb;
        }

        /// <summary>
        /// Spans both columns and uses TranslateMultiline, because tip texts contain explicit line
        /// breaks.
        /// </summary>
        private void _AddTip(Grid grid, int row, string text)
        {
            _EnsureRows(grid, row);
            var tb = new TextBlock { Text=LocalizationService.TranslateMultiline(text), FontFamily=new System.Windows.Media.FontFamily("Segoe UI"), FontSize=12,
                Foreground=(System.Windows.Media.Brush)System.Windows.Application.Current.Resources["SubBrush"], TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,6,0,0) };
            Grid.SetRow(tb, row); Grid.SetColumnSpan(tb, 2);
            grid.Children.Add(tb);
        }

        /// <summary>
        /// A 1 px bordered line across both columns, with top margin to separate groups.
        /// </summary>
        private void _AddSeparator(Grid grid, int row)
        {
            _EnsureRows(grid, row);
            var sep = new Border { Height=1, Background=(System.Windows.Media.Brush)System.Windows.Application.Current.Resources["Border2Brush"], Margin=new Thickness(0,14,0,0) };
            Grid.SetRow(sep, row); Grid.SetColumnSpan(sep, 2);
            grid.Children.Add(sep);
        }

        /// <summary>
        /// Only the button is placed, in column 1; the caller adds its label in column 0.
        /// </summary>
        private void _AddUpdateButton(Grid grid, int row)
        {
            _EnsureRows(grid, row);
            var button = new Button
            {
                Content = LocalizationService.Get("UpdateCheckButton"),
                Style = (Style)System.Windows.Application.Current.Resources["FlatButton"],
                Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["AccentBrush"],
                Height = 34,
                Margin = new Thickness(0, 10, 0, 0),
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontWeight = FontWeights.SemiBold
            };

            // Async handler. The button is disabled while each await runs, so repeated clicks
            // cannot start overlapping checks. Each early exit puts a status text on the button
            // and re-enables it.
            button.Click += async (s, e) =>
            {
                button.IsEnabled = false;
                button.Content = LocalizationService.Get("UpdateChecking");

                var update = await UpdateService.CheckAsync();
                // A null result is reported as a failed check. The invalid-manifest and up-to-date
                // cases are tested in that order after it.
                if (update == null)
                {
                    button.Content = LocalizationService.Get("UpdateCheckFailed");
                    button.IsEnabled = true;
                    return;
                }

                if (update.IsManifestInvalid)
                {
                    button.Content = LocalizationService.Get("UpdateManifestInvalid");
                    button.IsEnabled = true;
                    return;
                }

                if (!update.IsProgramUpdateAvailable)
                {
                    button.Content = LocalizationService.Get("UpdateCurrent");
                    button.IsEnabled = true;
                    return;
                }

                // Past this point a program update is available; the button shows its version
                // before the user is asked to install.
                button.Content = LocalizationService.Format("UpdateAvailableFormat", update.Version);
                button.IsEnabled = true;

                var question = LocalizationService.Format("UpdateInstallQuestion", update.Version);
                if (MessageBox.Show(question, LocalizationService.Get("UpdateTitle"),
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    // Declining leaves the button enabled, showing the available version; another
                    // click runs the whole check again.
                    return;
                }

                button.IsEnabled = false;
                button.Content = LocalizationService.Get("UpdateDownloading");

                // The application shuts down only when installation reports it started. Otherwise
                // the button shows the failure and can be clicked again.
                bool started = await UpdateService.DownloadAndInstallAsync(update);
                if (started)
                {
                    Application.Current.Shutdown();
                }
                else
                {
                    button.Content = LocalizationService.Get("UpdateInstallFailed");
                    button.IsEnabled = true;
                }
            };

            Grid.SetRow(button, row);
            Grid.SetColumn(button, 1);
            grid.Children.Add(button);
        }

        /// <summary>
        /// Adds a bare checkbox in column 1 with no text; its label is placed separately by the
        /// caller.
        /// </summary>
        private CheckBox _AddCheckBox(Grid grid, int row, bool isChecked)
        {
            _EnsureRows(grid, row);
            var cb = new CheckBox
            {
                IsChecked = isChecked,
                Margin = new Thickness(0, 10, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["TextBrush"]
            };
            Grid.SetRow(cb, row);
            Grid.SetColumn(cb, 1);
            grid.Children.Add(cb);
            return cb;
        }

        /// <summary>
        /// Adds Auto-height rows until index row exists. A grid with 3 rows asked for row 5 gains
        /// rows 3, 4 and 5, and a call for an existing row adds nothing.
        /// </summary>
        private static void _EnsureRows(Grid grid, int row)
        {
            while (grid.RowDefinitions.Count <= row)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        /// <summary>Брендовый блок сайта компании: QR-код + ссылка + телефон + email.</summary>
        private void _AddSiteBlock(Grid grid, int row)
        {
            // The whole block occupies a single row of the outer grid and spans both columns.
            _EnsureRows(grid, row);

            // The accent color is reused for the QR image and the link text, so the block follows
            // the current theme.
            var acc = (System.Windows.Media.Color)System.Windows.Application.Current.Resources["AccentColor"];

            // QR-код
            var qrImg = new System.Windows.Controls.Image
            {
                Width  = 110,
                Height = 110,
                SnapsToDevicePixels = true
            };
            // Nearest-neighbour scaling keeps the QR modules' edges sharp when the bitmap is
            // stretched to 110 px.
            RenderOptions.SetBitmapScalingMode(qrImg, BitmapScalingMode.NearestNeighbor);
            // If generation throws, the image stays empty and the rest of the block is still
            // built.
            try { qrImg.Source = QrHelper.Generate("https://pritezo.example/", acc.R, acc.G, acc.B, 8); } catch { }

            // The QR image sits on a white padded card with a soft shadow, independent of the
            // theme's background brush.
            var qrBox = new Border
            {
                Background      = System.Windows.Media.Brushes.White,
                CornerRadius    = new CornerRadius(8),
                Padding         = new Thickness(5),
                Child           = qrImg,
                Effect          = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Black, BlurRadius = 10, ShadowDepth = 0, Opacity = 0.22
                }
            };

            // Ссылка на сайт
            var linkTb = new System.Windows.Controls.TextBlock
            {
                Text       = "pritezo.example →",
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontWeight = FontWeights.Bold,
                FontSize   = 18,
                Foreground = new System.Windows.Media.SolidColorBrush(acc),
                Cursor     = System.Windows.Input.Cursors.Hand,
                Margin     = new Thickness(0, 4, 0, 0)
            };
            // Underline on hover, removed on leave, marks the text as clickable.
            linkTb.MouseEnter += (s, e) => linkTb.TextDecorations = TextDecorations.Underline;
            linkTb.MouseLeave += (s, e) => linkTb.TextDecorations = null;
            linkTb.MouseLeftButtonDown += (s, e) =>
            {
                // Any exception from opening the address is swallowed, so a failed launch has no
                // effect on the dialog.
                try { System.Diagnostics.Process.Start("https://pritezo.example/"); }
                catch { }
            };

            // Телефон + email в колонке справа
            var rightPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin            = new Thickness(14, 0, 0, 0)
            };
            rightPanel.Children.Add(new TextBlock
            {
                Text       = "🌐  Официальный сайт",
                FontFamily = (System.Windows.Media.FontFamily)System.Windows.Application.Current.Resources["EmojiFont"],
                FontWeight = FontWeights.Bold,
                FontSize   = 13,
                Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["SubBrush"]
            });
            rightPanel.Children.Add(linkTb);
            rightPanel.Children.Add(new TextBlock
            {
                Text       = "Отсканируйте QR-код с телефона\nдля перехода без ввода адреса.",
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize   = 11,
                Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["SubBrush"],
                TextWrapping = TextWrapping.Wrap,
                Margin     = new Thickness(0, 7, 0, 0)
            });
            rightPanel.Children.Add(new TextBlock
            {
                Text       = "📞  +7 (900) 000-00-00",
                FontFamily = (System.Windows.Media.FontFamily)System.Windows.Application.Current.Resources["EmojiFont"],
                FontSize   = 12,
                Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["SubBrush"],
                Margin     = new Thickness(0, 10, 0, 0)
            });

            var emailTb = new System.Windows.Controls.TextBlock
            {
                FontFamily = (System.Windows.Media.FontFamily)System.Windows.Application.Current.Resources["EmojiFont"],
                FontSize   = 12,
                Cursor     = System.Windows.Input.Cursors.Hand,
                Margin     = new Thickness(0, 4, 0, 0)
            };
            emailTb.Inlines.Add(new Run("📧  ") { Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["SubBrush"] });
            emailTb.Inlines.Add(new Run("info@pritezo.example") { Foreground = new System.Windows.Media.SolidColorBrush(acc) });
            emailTb.MouseEnter        += (s, e) => emailTb.TextDecorations = TextDecorations.Underline;
            emailTb.MouseLeave        += (s, e) => emailTb.TextDecorations = null;
            emailTb.MouseLeftButtonDown += (s, e) =>
            {
                // UseShellExecute makes the shell pass the mailto address to the system's default
                // mail handler; failures are ignored.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mailto:info@pritezo.example") { UseShellExecute = true }); }
                catch { }
            };
            rightPanel.Children.Add(emailTb);

            // Общая строка: QR | контакты
            var row2 = new Grid { Margin = new Thickness(10) };
            // The first column sizes to the QR card, and the contact column takes the rest of the
            // width.
            row2.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(qrBox,      0);
            Grid.SetColumn(rightPanel, 1);
            row2.Children.Add(qrBox);
            row2.Children.Add(rightPanel);

            // The card wraps the QR and contact row in the Card2Brush panel style used by the
            // input boxes.
            var card = new Border
            {
                Background    = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["Card2Brush"],
                CornerRadius  = new CornerRadius(10),
                Margin        = new Thickness(0, 10, 0, 6),
                Child         = row2
            };

            Grid.SetRow(card, row);
            Grid.SetColumnSpan(card, 2);
            grid.Children.Add(card);
        }
    }
}
