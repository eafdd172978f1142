/*
 * Loads humidity and temperature auto-record CSV files, either one file directly or a folder that
 * is first scanned cheaply for device keys and dates, and charts them with OxyPlot. A load
 * produces rows, which are grouped into compare slots (one per device and day, each with its own
 * pair of colours). _RebuildFromSlots then merges those slots into _visibleRows and redraws the
 * compare panel, the device info, the charts and the statistics from them. The chart is shown
 * either as one model with two Y axes or as two separate models, and _isCombined chooses which
 * models are live. Zooming or panning the time axis refills each series from its full rows after a
 * short per-model delay, so a narrow window shows every point while a wide one stays thinned.
 * _suppressEvents keeps handlers quiet while code itself changes controls, and _isLoading keeps
 * folder loads from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using Microsoft.Win32;

namespace QuavaRix
{
    public partial class AutoRecordExplorerWindow : Window
    {
        // ── Элементы для обучающего оверлея ──────────────────────────────────
        internal FrameworkElement TutBtnOpenFile    => BtnOpenFile;
        internal FrameworkElement TutBtnOpenFolder  => BtnOpenFolder;
        /// <summary>
        /// Returns whichever plot host is visible at the moment of the call: the single combined
        /// view, or the grid holding the two separate views.
        /// </summary>
        internal FrameworkElement TutPlotArea       => PlotViewMain.IsVisible ? (FrameworkElement)PlotViewMain : SeparatePlotsGrid;
        internal FrameworkElement TutComparePanel   => ComparePanelCard;
        internal FrameworkElement TutBtnScale       => BtnScale;
        internal FrameworkElement TutAnalysisPanel  => TbAnalysisInfo;

        /// <summary>
        /// Makes the compare panel visible before the overlay starts, so the tutorial can point at
        /// it even when no data has been loaded yet. The optional callback is passed straight to
        /// the overlay.
        /// </summary>
        public void LaunchTutorial(bool isDark = false, Action? onComplete = null)
        {
            ComparePanelCard.Visibility = Visibility.Visible;
            TutOverlay.LaunchForExplorer(this, isDark, onComplete);
        }

        // ── Данные ────────────────────────────────────────────────────────────
        private List<CsvRow>      _allRows      = new();
        /// <summary>
        /// Rows currently charted and summarised, ordered by time, so the first and last items are
        /// the time extent that the device info, range text and zoom helpers read. _allRows above
        /// keeps the rows of the last load before any slot is removed.
        /// </summary>
        private List<CsvRow>      _visibleRows  = new();
        private List<ScannedFile> _scannedFiles = new();

        // ── Период сравнения ──────────────────────────────────────────────────
        private List<CompareSlot> _compareSlots = new();
        /// <summary>
        /// Next index into both palettes. It resets to zero when a load replaces the slots and
        /// keeps counting as compare periods are added, with the index wrapped by the palette
        /// length.
        /// </summary>
        private int _colorCounter = 0;

        // ── Состояние ─────────────────────────────────────────────────────────
        private bool _isCombined    = false;
        /// <summary>
        /// While true, the checkbox, textbox and combobox handlers return at once, so code that
        /// sets those controls does not start a rebuild or a reload.
        /// </summary>
        private bool _suppressEvents = false;
        private bool _isLoading      = false; // предотвращает параллельные загрузки

        // ── Модели и оси графика ──────────────────────────────────────────────
        private PlotModel?   _modelMain;
        /// <summary>
        /// Y axes of the combined model. They are kept so scaling and reset can reach them without
        /// searching the model's axes.
        /// </summary>
        private LinearAxis?  _yHumMain, _yTempMain;

        /// <summary>
        /// Models and Y axes of the two-chart mode. They are rebuilt on every _BuildChart in that
        /// mode and are left in place, unused, while combined mode is on.
        /// </summary>
        private PlotModel?   _modelHum,  _modelTemp;
        private LinearAxis?  _yHumSep,   _yTempSep;

        // ── Цвета ─────────────────────────────────────────────────────────────
        private static readonly CultureInfo _ru = CultureInfo.GetCultureInfo("ru-RU");
        /// <summary>
        /// Axis text colours for humidity and temperature. They match the first entry of each
        /// palette.
        /// </summary>
        private static readonly OxyColor  _humOxy     = OxyColor.FromRgb(0x56, 0xC7, 0xFF);
        private static readonly OxyColor  _tempOxy    = OxyColor.FromRgb(0xEF, 0x53, 0x50);
        /// <summary>
        /// Threshold line colours: the axis colours with alpha 200, so the dashed limit lines sit
        /// slightly behind the data.
        /// </summary>
        private static readonly OxyColor  _humThr     = OxyColor.FromArgb(200, 0x56, 0xC7, 0xFF);
        private static readonly OxyColor  _tempThr    = OxyColor.FromArgb(200, 0xEF, 0x53, 0x50);

        // Палитры слотов сравнения: у каждого слота своя пара цветов влажности и температуры.
        private static readonly OxyColor[] _humPalette = {
            OxyColor.FromRgb(0x56, 0xC7, 0xFF),  // 0 — голубой
            OxyColor.FromRgb(0x66, 0xBB, 0x6A),  // 1 — зелёный
            OxyColor.FromRgb(0xFF, 0xA7, 0x26),  // 2 — оранжевый
            OxyColor.FromRgb(0xAB, 0x47, 0xBC),  // 3 — пурпурный
        };
        /// <summary>
        /// Entry i of this palette pairs with entry i of the humidity palette, and both are picked
        /// with the same slot index.
        /// </summary>
        private static readonly OxyColor[] _tempPalette = {
            OxyColor.FromRgb(0xEF, 0x53, 0x50),  // 0 — красный
            OxyColor.FromRgb(0xFF, 0x70, 0x43),  // 1 — deep-orange
            OxyColor.FromRgb(0x26, 0xC6, 0xDA),  // 2 — бирюзовый
            OxyColor.FromRgb(0x5C, 0x6B, 0xC0),  // 3 — синий
        };

        // ── Лимит точек на серию (децимация для производительности) ──────────
        private const int MaxChartPoints = 4000;
        /// <summary>
        /// Holds at most one pending debounce timer per model. A new axis change for a model
        /// replaces its timer, and _BuildChart and _ResetZoom stop and clear all of them.
        /// </summary>
        private readonly Dictionary<PlotModel, System.Windows.Threading.DispatcherTimer> _decimTimers = new();

        // =====================================================================
        public AutoRecordExplorerWindow()
        {
            // Events are muted during InitializeComponent because setting initial checkbox and
            // textbox values in XAML raises the Changed handlers before any model exists. The
            // first _BuildChart then runs with no rows, which leaves the empty-state panel
            // showing.
            _suppressEvents = true;
            InitializeComponent();
            _suppressEvents = false;
            _BuildChart();
        }

        // ── Вспомогательный метод: ключ устройства в формате "Имя (С/Н)" ─────
        private static string BuildDeviceKey(string? name, string? serial, string fallback = "Неизвестный")
        {
            // Builds the key in the form "name (serial)" when both parts are present, otherwise
            // whichever part is present, otherwise the fallback. For example, name "M1" with
            // serial "07" gives "M1 (07)", and a blank name with serial "07" gives "07".
            // Whitespace-only parts count as missing.
            bool hasName   = !string.IsNullOrWhiteSpace(name);
            bool hasSerial = !string.IsNullOrWhiteSpace(serial);
            if (hasName && hasSerial) return $"{name} ({serial})";
            if (hasName)              return name!;
            if (hasSerial)            return serial!;
            return fallback;
        }

        // ── Утилиты: скан имени/SN/дат без парсинга данных ───────────────────
        private static ScannedFile _ScanFile(string path)
        {
            // Reads a whole file line by line but keeps only the header metadata and the set of
            // distinct dates, so a folder can be listed without building row objects. Any
            // exception ends the read and keeps the name, serial and dates found up to that point.
            var sf = new ScannedFile { Path = path };
            var dates = new HashSet<string>();
            // Column index array from the last accepted header. Null means that the next
            // non-metadata line is tried as a header.
            int[]? cols = null;

            try
            {
                // ReadLines streams the file instead of loading it whole, which keeps memory flat
                // for large logs.
                foreach (string raw in File.ReadLines(path, Encoding.UTF8))
                {
                    string line = raw.Trim();
                    // A blank line resets the header, so each block of data that follows an empty
                    // line must carry its own header row.
                    if (line.Length == 0) { cols = null; continue; }

                    // The substring offsets equal the lengths of the prefixes: 9 for the device
                    // label and 15 for the serial label. The calibration line is skipped here
                    // because the scan does not need it.
                    if (line.StartsWith("Влагомер:"))        { sf.DeviceName   = line.Substring(9).Trim();  continue; }
                    if (line.StartsWith("Серийный номер:")) { sf.SerialNumber = line.Substring(15).Trim(); continue; }
                    if (line.StartsWith("Калибровка:"))     continue;

                    // A line that lacks a date or time column gives null, so the scan keeps trying
                    // following lines as headers until one has both.
                    if (cols == null) { cols = _TryParseHeader(line); continue; }

                    int di = cols[0];
                    if (di < 0) continue;
                    // Only the date cell is parsed. A row whose date does not match dd.MM.yyyy is
                    // skipped, and the HashSet keeps each day once however many rows it has.
                    string[] p = line.Split(';');
                    if (di < p.Length &&
                        DateTime.TryParseExact(p[di].Trim(), "dd.MM.yyyy",
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt))
                        dates.Add(dt.ToString("dd.MM.yyyy"));
                }
            }
            catch { }

            // Dates are ordered chronologically through _DateKey. As plain text, "02.01.2024"
            // would sort before "15.12.2023".
            sf.Dates = dates.OrderBy(_DateKey).ToList();
            return sf;
        }

        /// <summary>"dd.MM.yyyy" texts sort as dates through this key, not as text.</summary>
        private static DateTime _DateKey(string date)
            => DateTime.ParseExact(date, "dd.MM.yyyy", CultureInfo.InvariantCulture);

        // ── Парсинг CSV ───────────────────────────────────────────────────────
        private static List<CsvRow> _ParseFile(string path)
        {
            // Fully parses a file into rows. Device name, serial and calibration are carried from
            // the most recent metadata lines onto every data row that follows them, so a file that
            // switches calibration midway produces rows with different calibration values. An
            // exception part way through returns the rows parsed so far.
            var rows = new List<CsvRow>();
            try
            {
                string deviceName = "", serial = "", calib = "";
                int[]? cols = null;
                // The second format accepts single-digit hours, so both "09:05:00" and "9:05:00"
                // parse.
                string[] fmts = { "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy H:mm:ss" };

                foreach (string raw in File.ReadLines(path, Encoding.UTF8))
                {
                    string line = raw.Trim();
                    if (line.Length == 0) { cols = null; continue; }
                    if (line.StartsWith("Влагомер:"))      { deviceName = line.Substring(9).Trim();  continue; }
                    if (line.StartsWith("Серийный номер:")) { serial      = line.Substring(15).Trim(); continue; }
                    // The calibration text applies to every following row until the next
                    // calibration line, and those changes are what the vertical markers on the
                    // chart show.
                    if (line.StartsWith("Калибровка:"))     { calib       = line.Substring(11).Trim(); continue; }

                    // As in the scan, lines are tried as headers until one names both a date and a
                    // time column.
                    if (cols == null) { cols = _TryParseHeader(line); continue; }

                    string[] p = line.Split(';');
                    // The array order is date, time, humidity, temperature, K and frequency. An
                    // index of -1 means that column is missing, and the value becomes null.
                    int di = cols[0], ti = cols[1], hi = cols[2], tpi = cols[3], ki = cols[4], fi = cols[5];
                    string ds = (di >= 0 && di < p.Length) ? p[di].Trim() : "";
                    string ts = (ti >= 0 && ti < p.Length) ? p[ti].Trim() : "";

                    // A row is kept only when date and time joined by a space parse exactly. Rows
                    // with missing or malformed stamps are dropped silently, while bad numeric
                    // cells only become null.
                    if (DateTime.TryParseExact(ds + " " + ts, fmts,
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt))
                        rows.Add(new CsvRow
                        {
                            DateTime    = dt,
                            Humidity    = hi  < 0 || hi  >= p.Length ? null : _Dbl(p[hi]),
                            Temperature = tpi < 0 || tpi >= p.Length ? null : _Dbl(p[tpi]),
                            K           = ki  < 0 || ki  >= p.Length ? null : _Dbl(p[ki]),
                            Freq        = fi  < 0 || fi  >= p.Length ? null : _Dbl(p[fi]),
                            Calibration = calib,
                            DeviceName  = deviceName,
                            SerialNumber = serial,
                            FileName    = Path.GetFileName(path)
                        });
                }
            }
            catch { }
            // The rows come back in file order. Callers sort them by time.
            return rows;
        }

        /// <summary>
        /// Maps known header names, in Russian or English, to column positions. Unknown cells are
        /// ignored. If a name repeats, the later column wins because the index is overwritten.
        /// </summary>
        private static int[]? _TryParseHeader(string line)
        {
            string[] p = line.Split(';');
            int di = -1, ti = -1, hi = -1, tpi = -1, ki = -1, fi = -1;
            for (int i = 0; i < p.Length; i++)
            {
                // Strips a UTF-8 byte-order mark that can stick to the first cell when the header
                // is the first line of the file.
                switch (p[i].Trim().TrimStart('\uFEFF'))
                {
                    case "Дата": case "Date":                                         di  = i; continue;
                    case "Time": case "Время":                                        ti  = i; continue;
                    case "W (%)": case "W":                                           hi  = i; continue;
                    case "T (°C)": case "T":                                          tpi = i; continue;
                    case "K":                                                         ki  = i; continue;
                    case "Fрез. (МГц)": case "F":                                     fi  = i; continue;
                }
            }
            // A header is accepted only with both date and time columns. Humidity, temperature, K
            // and frequency may be absent and stay -1.
            return (di < 0 || ti < 0) ? null : new[] { di, ti, hi, tpi, ki, fi };
        }

        /// <summary>
        /// Parses a number written with either a comma or a dot as the decimal separator. For
        /// example, "12,5" becomes 12.5. Blank or unparsable text gives null, and so does
        /// "1.234,5", because the replace yields two dots.
        /// </summary>
        private static double? _Dbl(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            return double.TryParse(s.Trim().Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out double v) ? v : (double?)null;
        }

        // ── Загрузка ──────────────────────────────────────────────────────────
        private async void _LoadFile(string path)
        {
            // Clearing the scanned files marks the session as single-file. The filter bar is
            // hidden, and adding compare periods then asks for a folder first.
            _scannedFiles = new List<ScannedFile>();
            FilterBar.Visibility = Visibility.Collapsed;

            // Disabling the window blocks input while parsing runs on the thread pool. The code
            // after await runs back on the UI thread.
            IsEnabled = false;
            TbStatus.Text = "Загрузка...";

            // Sorting is done on the worker as well, so the UI thread receives rows that are
            // already ordered by time.
            var rows = await System.Threading.Tasks.Task.Run(() =>
                _ParseFile(path).OrderBy(r => r.DateTime).ToList());

            IsEnabled = true;

            // On an empty result, the previous data and chart stay as they were and only a message
            // is shown.
            if (rows.Count == 0) { MessageBox.Show("Файл не содержит данных или имеет неверный формат.", "Нет данных", MessageBoxButton.OK, MessageBoxImage.Information); return; }

            _allRows      = rows;
            // A single file may hold several devices or days. Each device and day becomes its own
            // slot, so they can be removed from the panel one by one.
            _compareSlots = _BuildSlotsFromRows(rows);
            _RebuildFromSlots();
            TbStatus.Text = $"Файл: {Path.GetFileName(path)}  •  Строк: {rows.Count}";
        }

        private async void _LoadFolder(string folder)
        {
            // Сканируем только имена устройств и даты — без парсинга всех данных
            IsEnabled = false;
            // Only the scan runs here. Rows are parsed later, and only for the files that match
            // what the user picks in the dialog.
            TbStatus.Text = "Сканирование файлов...";

            // Files with no parsable date are discarded, so every scanned file offers at least one
            // date to the dialog and the filter bar.
            var files = await System.Threading.Tasks.Task.Run(() =>
                Directory.GetFiles(folder, "*.csv", SearchOption.TopDirectoryOnly)
                    .Select(_ScanFile)
                    .Where(f => f.Dates.Any())
                    .ToList());

            _scannedFiles = files;
            IsEnabled = true;

            if (_scannedFiles.Count == 0)
            { MessageBox.Show("В папке не найдено CSV файлов с данными авто-записи.", "Нет данных", MessageBoxButton.OK, MessageBoxImage.Information); FilterBar.Visibility = Visibility.Collapsed; return; }

            // Диалог: показывает все устройства и все их даты из всех файлов
            var selected = _ShowSelectionDialog();
            // A cancelled dialog leaves the previous chart and slots untouched, but _scannedFiles
            // already holds the new folder's files.
            if (selected == null || selected.Count == 0) return;

            // The filter bar shows the first chosen pair. Changing its comboboxes later reloads
            // one device and date, replacing any multi-date selection.
            FilterBar.Visibility = Visibility.Visible;
            _PopulateFilterBar(selected[0].DeviceKey, selected[0].Date);
            await _LoadSelectedDataAsync(selected);
        }

        // ── Диалог выбора устройства / даты ───────────────────────────────────
        private List<(string DeviceKey, string Date)>? _ShowSelectionDialog()
        {
            // читаем брэши из App-ресурсов
            Brush panelBrush = (Application.Current.Resources["PanelBrush"]       as Brush) ?? Brushes.DimGray;
            // Theme brushes and styles come from application resources, with fixed fallbacks for
            // the brushes. A missing style resource leaves the control unstyled.
            Brush subBrush   = (Application.Current.Resources["SubBrush"]         as Brush) ?? Brushes.LightGray;
            Brush accentBrush= (Application.Current.Resources["AccentBrush"]      as Brush) ?? Brushes.DodgerBlue;
            var   comboStyle = Application.Current.Resources["FlatComboBox"]     as Style;
            var   btnStyle   = Application.Current.Resources["FlatButton"]        as Style;

            // группы устройств из сканированных файлов
            var deviceGroups = _scannedFiles
                .GroupBy(f => f.DeviceKey)
                .ToDictionary(g => g.Key,
                              g => g.SelectMany(f => f.Dates).Distinct()
                                    .OrderBy(_DateKey).ToList());

            // Modal dialog built in code and owned by this window, so it centres over the explorer
            // and closes with it. Its device map joins the dates of every file that shares a
            // device key, without duplicates and in date order.
            var dlg = new Window
            {
                Title                 = "Выбор данных",
                Width                 = 460,
                SizeToContent         = SizeToContent.Height,
                ResizeMode            = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner                 = this,
                ShowInTaskbar         = false,
                Background            = panelBrush
            };

            // текстовый хелпер
            TextBlock Label(string t) => new()
            {
                Text       = t,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize   = 11,
                Foreground = subBrush,
                Margin     = new Thickness(0, 0, 0, 4)
            };

            // Device keys are listed alphabetically. Only one device can be chosen per dialog,
            // while several dates can be.
            var deviceCombo = new ComboBox
            {
                Height     = 32,
                Style      = comboStyle,
                Margin     = new Thickness(0, 0, 0, 12),
                ItemsSource = deviceGroups.Keys.OrderBy(k => k).ToList()
            };

            // Extended selection allows Ctrl and Shift multi-select, and every selected date
            // becomes its own compare slot.
            var dateListBox = new ListBox
            {
                Height          = 160,
                SelectionMode   = SelectionMode.Extended,
                Background      = panelBrush,
                BorderThickness = new Thickness(1),
                BorderBrush     = subBrush,
                Margin          = new Thickness(0, 0, 0, 4),
                Foreground      = subBrush,
                FontFamily      = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize        = 12
            };

            // функция обновляет список дат при смене устройства
            void UpdateDates()
            {
                // When the device changes, its date list replaces the old one and the first date
                // is preselected, so Open works without an extra click.
                if (deviceCombo.SelectedItem is not string dev) return;
                if (deviceGroups.TryGetValue(dev, out var dates))
                {
                    dateListBox.ItemsSource = dates;
                    if (dates.Any()) dateListBox.SelectedIndex = 0;
                }
            }
            // The handler covers later changes by the user. The explicit call after setting
            // SelectedIndex makes sure the list is filled even if setting the index raised no
            // event.
            deviceCombo.SelectionChanged += (s, e) => UpdateDates();
            deviceCombo.SelectedIndex = 0;
            UpdateDates();

            var hint = new TextBlock
            {
                Text       = "Ctrl+Click или Shift+Click для выбора нескольких дат",
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize   = 10,
                Foreground = subBrush,
                Opacity    = 0.65,
                Margin     = new Thickness(0, 0, 0, 14)
            };

            // IsDefault and IsCancel map Enter and Escape to these buttons. Escape closes the
            // dialog with a false result.
            var btnOk = new Button
            {
                Content          = "Открыть",
                Width            = 110,
                Height           = 32,
                IsDefault        = true,
                Style            = btnStyle,
                Foreground       = accentBrush
            };
            var btnCancel = new Button
            {
                Content     = "Отмена",
                Width       = 90,
                Height      = 32,
                IsCancel    = true,
                Style       = btnStyle,
                Foreground  = subBrush,
                Margin      = new Thickness(8, 0, 0, 0)
            };

            string? selectedDev  = null;
            btnOk.Click     += (s, e) =>
            {
                // Keeps the dialog open when no date is selected, so a true result always comes
                // with at least one date.
                if (dateListBox.SelectedItems.Count == 0)
                { MessageBox.Show("Выберите хотя бы одну дату.", "Выбор", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                dlg.DialogResult = true;
            };
            btnCancel.Click += (s, e) => dlg.DialogResult = false;

            var btnRow = new StackPanel
            {
                Orientation         = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            btnRow.Children.Add(btnOk);
            btnRow.Children.Add(btnCancel);

            var root = new StackPanel { Margin = new Thickness(20) };
            root.Children.Add(Label("Влагомер:"));
            root.Children.Add(deviceCombo);
            root.Children.Add(Label("Даты:"));
            root.Children.Add(dateListBox);
            root.Children.Add(hint);
            root.Children.Add(btnRow);

            dlg.Content = root;

            // Returns one (device, date) pair per selected date, all for the same device. A
            // cancel, or a missing device or date, gives null.
            if (dlg.ShowDialog() == true)
            {
                // фиксируем выбранное устройство из ComboBox
                selectedDev = deviceCombo.SelectedItem as string;
                if (selectedDev != null)
                {
                    var selectedDates = dateListBox.SelectedItems.Cast<string>().ToList();
                    if (selectedDates.Any())
                        return selectedDates.Select(d => (selectedDev, d)).ToList();
                }
            }
            return null;
        }

        // ── Панель фильтров ───────────────────────────────────────────────────
        private void _PopulateFilterBar(string deviceKey, string date)
        {
            // Events are muted while filling the comboboxes, because setting ItemsSource and
            // SelectedItem would otherwise fire the selection handlers and start a second load.
            _suppressEvents = true;

            var devices = _scannedFiles
                .GroupBy(f => f.DeviceKey)
                .Select(g => g.Key)
                .OrderBy(k => k)
                .ToList();

            // The device list holds every distinct key in the folder, and the date list only the
            // dates of the chosen device, in date order.
            CbFilterDevice.ItemsSource  = devices;
            CbFilterDevice.SelectedItem = deviceKey;

            var dates = _scannedFiles
                .Where(f => f.DeviceKey == deviceKey)
                .SelectMany(f => f.Dates)
                .Distinct()
                .OrderBy(_DateKey)
                .ToList();

            CbFilterDate.ItemsSource  = dates;
            CbFilterDate.SelectedItem = date;

            _suppressEvents = false;
        }

        // ── Устройство + дата → нужный файл и строки ─────────────────────────
        private async System.Threading.Tasks.Task _LoadSelectedDataAsync(string deviceKey, string date)
        {
            // Single-pair overload used by the filter comboboxes.
            await _LoadSelectedDataAsync(new List<(string, string)> { (deviceKey, date) });
        }

        private async System.Threading.Tasks.Task _LoadSelectedDataAsync(List<(string DeviceKey, string Date)> pairs)
        {
            // The guard drops the call while another load is running, so quick changes in the
            // filter bar cannot start overlapping parses. Null or empty input does nothing.
            if (_isLoading || pairs == null || pairs.Count == 0) return;
            var parsedPairs = new List<(string, DateTime)>();
            // Dates that fail to parse are skipped. If none remain, nothing is loaded and the
            // current view stays.
            foreach (var p in pairs)
                if (DateTime.TryParseExact(p.Date, "dd.MM.yyyy",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d2))
                    parsedPairs.Add((p.DeviceKey, d2.Date));
            if (!parsedPairs.Any()) return;

            // _isLoading is set only after the input checks, so an early return never leaves it
            // stuck at true.
            _isLoading = true;
            IsEnabled = false;
            TbStatus.Text = "Загрузка данных...";

            // Picks files whose scan found the device key and the date. The dates are compared as
            // dd.MM.yyyy text, the same form the scan stored, and Distinct avoids parsing a file
            // twice when it matches several pairs.
            var matchingPaths = _scannedFiles
                .Where(f => parsedPairs.Any(p => f.DeviceKey == p.Item1 && f.Dates.Contains(p.Item2.ToString("dd.MM.yyyy"))))
                .Select(f => f.Path).Distinct().ToList();

            var rows = await System.Threading.Tasks.Task.Run(() =>
            {
                var all = new List<CsvRow>();
                foreach (var path in matchingPaths)
                {
                    var fileRows = _ParseFile(path);
                    // A matching file can hold other days or other devices, so parsed rows are
                    // filtered again by exact device key and calendar day.
                    all.AddRange(fileRows.Where(r => parsedPairs.Any(p => r.DeviceKey == p.Item1 && r.DateTime.Date == p.Item2)));
                }
                return all.OrderBy(r => r.DateTime).ToList();
            });

            // Enabling the window and clearing the flag come before the slots are rebuilt, so
            // later handlers see the load as finished.
            IsEnabled = true;
            _isLoading = false;

            _allRows = rows;
            // A load replaces all slots, so colour assignment starts again from the first palette
            // entry. A pair that yielded no rows is left out, and the panel shows only periods
            // that have data.
            _colorCounter = 0;
            _compareSlots = parsedPairs
                .Select(p => new CompareSlot
                {
                    DeviceKey = p.Item1, Date = p.Item2.ToString("dd.MM.yyyy"),
                    HumColor  = _humPalette[_colorCounter % _humPalette.Length],
                    TempColor = _tempPalette[_colorCounter++ % _tempPalette.Length],
                    Rows = rows.Where(r => r.DeviceKey == p.Item1 && r.DateTime.Date == p.Item2).OrderBy(r => r.DateTime).ToList()
                }).Where(s => s.Rows.Count > 0).ToList();

            _RebuildFromSlots();
            // The status shows the device and date for a single period, otherwise the number of
            // periods. Either way it adds the total row count.
            TbStatus.Text = _compareSlots.Count == 1
                ? $"Влагомер: {_compareSlots[0].DeviceKey}  •  {_compareSlots[0].Date}  •  Строк: {rows.Count}"
                : $"Периодов: {_compareSlots.Count}  •  Строк: {rows.Count}";
        }

        /// <summary>
        /// Charts the given rows directly, without touching the compare slots or rebuilding the
        /// compare panel.
        /// </summary>
        private void _ApplyData(List<CsvRow> rows)
        {
            _visibleRows = rows;
            _UpdateDeviceInfo();
            _BuildChart();
            _UpdateAnalysis();
        }

        // ── Слоты сравнения ───────────────────────────────────────────────────
        private List<CompareSlot> _BuildSlotsFromRows(List<CsvRow> rows)
        {
            // Splits rows into one slot per device key and calendar day, ordered by each group's
            // earliest timestamp. Colours follow that order and wrap after four. For example, a
            // fifth slot gets index 4, which is 4 % 4 = 0, the same colours as the first.
            _colorCounter = 0;
            // The yyyyMMdd date in the key keeps the grouping independent of display format. It
            // matches the grouping used for the calibration markers.
            return rows
                .GroupBy(r => r.DeviceKey + "|" + r.DateTime.Date.ToString("yyyyMMdd"))
                .OrderBy(g => g.Min(r => r.DateTime))
                .Select(g =>
                {
                    // Every slot created here gets a colour index, because groups never come out
                    // empty.
                    int idx = _colorCounter++;
                    return new CompareSlot
                    {
                        DeviceKey = g.First().DeviceKey,
                        Date      = g.First().DateTime.Date.ToString("dd.MM.yyyy"),
                        HumColor  = _humPalette[idx % _humPalette.Length],
                        TempColor = _tempPalette[idx % _tempPalette.Length],
                        Rows      = g.OrderBy(r => r.DateTime).ToList()
                    };
                })
                .ToList();
        }

        private void _RebuildFromSlots()
        {
            // Merges the rows of all slots and sorts them again by time, because slots can
            // interleave when several devices cover the same hours. _visibleRows must be set
            // before the chart is built, since the calibration markers and the marker-size rule
            // read it.
            _visibleRows = _compareSlots
                .SelectMany(s => s.Rows)
                .OrderBy(r => r.DateTime)
                .ToList();

            // Order of the calls: the panel first, so it reflects the slots, then the text and the
            // chart, which all read the new _visibleRows.
            _RebuildComparePanel();
            _UpdateDeviceInfo();
            _BuildChart();
            _UpdateAnalysis();
        }

        private void _RebuildComparePanel()
        {
            // Rebuilds the slot list from scratch on every call. Each row is a three-column grid
            // with a dot in the slot's humidity colour, a trimmed label and a remove cross.
            SpCompareSlots.Children.Clear();
            ComparePanelCard.Visibility = _compareSlots.Count > 0
                ? Visibility.Visible : Visibility.Collapsed;

            // With no slots, the card is hidden and no row controls are created.
            if (_compareSlots.Count == 0) return;

            Brush subBrush = (Application.Current.Resources["SubBrush"] as Brush)
                             ?? Brushes.LightGray;

            foreach (var slot in _compareSlots)
            {
                // Column widths: a fixed 16 for the dot, a star column that lets the label shrink
                // and trim with an ellipsis, and an auto column for the cross.
                var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // Converts the slot's OxyColor to a WPF colour channel by channel, so the dot
                // matches the humidity series line exactly.
                var dot = new Border
                {
                    Width             = 10,
                    Height            = 10,
                    CornerRadius      = new CornerRadius(5),
                    Background        = new SolidColorBrush(System.Windows.Media.Color.FromArgb(
                                            slot.HumColor.A, slot.HumColor.R,
                                            slot.HumColor.G, slot.HumColor.B)),
                    VerticalAlignment = VerticalAlignment.Center
                };

                // Ограничиваем ширину текста, чтобы длинный ключ не толкал кнопку
                var lbl = new TextBlock
                {
                    Text                = slot.Label,
                    FontFamily          = new System.Windows.Media.FontFamily("Segoe UI"),
                    FontSize            = 10,
                    Foreground          = subBrush,
                    VerticalAlignment   = VerticalAlignment.Center,
                    TextTrimming        = TextTrimming.CharacterEllipsis
                };

                // Захватываем ссылку на слот напрямую, чтобы удалить именно его
                var capturedSlot = slot;
                // The cross is a text glyph inside a Border rather than a Button, so hover and
                // click are handled with mouse events.
                var removeText = new TextBlock
                {
                    Text              = "×",
                    FontSize          = 14,
                    FontWeight        = FontWeights.Bold,
                    Foreground        = new SolidColorBrush(System.Windows.Media.Color.FromArgb(180, 200, 200, 200)),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                var btnX = new Border
                {
                    Width           = 20, Height = 20,
                    Background      = Brushes.Transparent,
                    CornerRadius    = new CornerRadius(3),
                    Cursor          = Cursors.Hand,
                    VerticalAlignment = VerticalAlignment.Center,
                    Child           = removeText
                };
                // Removal uses the captured slot object. CompareSlot keeps the default reference
                // equality, so List.Remove deletes exactly this slot even if another slot has the
                // same device and date.
                btnX.MouseLeftButtonDown += (s, e) => _RemoveCompareSlot(capturedSlot);
                // Hover: подсветка крестика при наведении
                btnX.MouseEnter += (s, e) =>
                {
                    removeText.Foreground = new SolidColorBrush(System.Windows.Media.Colors.White);
                    btnX.Background       = new SolidColorBrush(System.Windows.Media.Color.FromArgb(50, 200, 200, 200));
                };
                // Leaving the cross restores the same dim colour and the transparent background
                // that it starts with.
                btnX.MouseLeave += (s, e) =>
                {
                    removeText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(180, 200, 200, 200));
                    btnX.Background       = Brushes.Transparent;
                };

                Grid.SetColumn(dot,  0);
                Grid.SetColumn(lbl,  1);
                Grid.SetColumn(btnX, 2);

                grid.Children.Add(dot);
                grid.Children.Add(lbl);
                grid.Children.Add(btnX);
                SpCompareSlots.Children.Add(grid);
            }
        }

        private async void BtnAddCompare_Click(object sender, RoutedEventArgs e)
        {
            // Adding periods needs scan data from a folder. After a single-file load,
            // _scannedFiles is empty and only a hint is shown.
            if (!_scannedFiles.Any())
            {
                MessageBox.Show("Для добавления периодов сравнения сначала откройте папку через «Открыть папку».",
                    "Нет папки", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var selected = _ShowSelectionDialog();
            if (selected == null || !selected.Any()) return;

            // Unlike a folder load, this path leaves _isLoading alone and relies on the disabled
            // window to block input while rows are parsed.
            IsEnabled = false;
            TbStatus.Text = "Загрузка...";

            // The same steps as _LoadSelectedDataAsync: parse the dates, pick matching files from
            // the scan, then parse and filter rows by device and day. Here the new slots are
            // appended instead of replacing the existing ones.
            var parsedPairs = new List<(string, DateTime)>();
            foreach (var p in selected)
                if (DateTime.TryParseExact(p.Date, "dd.MM.yyyy",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d))
                    parsedPairs.Add((p.DeviceKey, d.Date));

            var matchingPaths = _scannedFiles
                .Where(f => parsedPairs.Any(p => f.DeviceKey == p.Item1 &&
                                                 f.Dates.Contains(p.Item2.ToString("dd.MM.yyyy"))))
                .Select(f => f.Path).Distinct().ToList();

            var rows = await System.Threading.Tasks.Task.Run(() =>
            {
                var all = new List<CsvRow>();
                foreach (var path in matchingPaths)
                    all.AddRange(_ParseFile(path)
                        .Where(r => parsedPairs.Any(
                            p => r.DeviceKey == p.Item1 && r.DateTime.Date == p.Item2)));
                return all.OrderBy(r => r.DateTime).ToList();
            });

            IsEnabled = true;

            // A pair already shown is skipped, matched on device key and date text, so picking the
            // same period again adds no duplicate series.
            foreach (var p in parsedPairs)
            {
                string dateStr = p.Item2.ToString("dd.MM.yyyy");
                if (_compareSlots.Any(
                        s => s.DeviceKey == p.Item1 && s.Date == dateStr)) continue;

                var slotRows = rows
                    .Where(r => r.DeviceKey == p.Item1 && r.DateTime.Date == p.Item2)
                    .OrderBy(r => r.DateTime).ToList();
                if (!slotRows.Any()) continue;

                // The colour index keeps counting from earlier slots. New periods continue the
                // palette instead of starting over at the first colour.
                int idx = _colorCounter++;
                _compareSlots.Add(new CompareSlot
                {
                    DeviceKey = p.Item1,
                    Date      = dateStr,
                    HumColor  = _humPalette[idx % _humPalette.Length],
                    TempColor = _tempPalette[idx % _tempPalette.Length],
                    Rows      = slotRows
                });
            }

            // Rebuilding from the slots redraws everything, and the status then reports the merged
            // row count from _visibleRows.
            _RebuildFromSlots();
            TbStatus.Text = $"Периодов: {_compareSlots.Count}  •  Строк: {_visibleRows.Count}";
        }

        private void _RemoveCompareSlot(CompareSlot slot)
        {
            _compareSlots.Remove(slot);
            // When the last slot goes, the view is emptied directly instead of through
            // _RebuildFromSlots. The panel hides, and the chart and statistics show their empty
            // states.
            if (_compareSlots.Count == 0)
            {
                _visibleRows = new List<CsvRow>();
                _RebuildComparePanel();
                _BuildChart();
                _UpdateAnalysis();
                TbStatus.Text = "Все периоды удалены";
                return;
            }
            _RebuildFromSlots();
            TbStatus.Text = $"Периодов: {_compareSlots.Count}  •  Строк: {_visibleRows.Count}";
        }

        // ── Информация об устройстве ──────────────────────────────────────────
        private void _UpdateDeviceInfo()
        {
            // Reads the time extent from the first and last visible rows, which relies on
            // _visibleRows being sorted by time.
            if (_visibleRows.Count == 0) { TbDeviceInfo.Text = ""; return; }
            var first = _visibleRows.First();
            var last  = _visibleRows.Last();

            // Counts distinct device keys across all visible rows to choose between the
            // single-device and the multi-device wording.
            var devKeys = _visibleRows.Select(r => r.DeviceKey).Distinct().ToList();
            var sb = new StringBuilder();

            if (devKeys.Count == 1)
            {
                if (!string.IsNullOrEmpty(first.DeviceName))
                    sb.Append("Влагомер: " + first.DeviceName);
                if (!string.IsNullOrEmpty(first.SerialNumber))
                    sb.Append("   С/Н: " + first.SerialNumber);
            }
            else
            {
                // At most three keys are named. For example, five devices give "Устройств: 5 (k1,
                // k2, k3, ...)".
                string names = string.Join(", ", devKeys.Take(3));
                if (devKeys.Count > 3) names += ", ...";
                sb.Append($"Устройств: {devKeys.Count}  ({names})");
            }

            // A span within one day shows the date once with the start and end times. A span
            // across days shows full date and time at both ends.
            if (first.DateTime.Date == last.DateTime.Date)
                sb.Append($"   {first.DateTime:dd.MM.yyyy}   {first.DateTime:HH:mm} – {last.DateTime:HH:mm}");
            else
                sb.Append($"   {first.DateTime:dd.MM.yyyy HH:mm} – {last.DateTime:dd.MM.yyyy HH:mm}");

            // Trim removes the leading spaces left when the device has neither name nor serial.
            TbDeviceInfo.Text = sb.ToString().Trim();
        }

        // ── Цвет из ресурса приложения ────────────────────────────────────────
        private System.Windows.Media.Color _AppColor(string key)
        {
            // Returns a Color resource by key, with gray when the key is missing or holds
            // something other than a Color.
            if (Application.Current.Resources[key] is System.Windows.Media.Color c) return c;
            return System.Windows.Media.Colors.Gray; // фоллбэк (не должен сработать)
        }

        private OxyColor _OxyAppColor(string key)
        {
            // Copies all four channels, alpha included, so semi-transparent theme colours such as
            // the grid colour keep their transparency on the plot.
            var c = _AppColor(key);
            return OxyColor.FromArgb(c.A, c.R, c.G, c.B);
        }

        // ── Построение / обновление графика ───────────────────────────────────
        private void _BuildChart()
        {
            // Pending debounce timers belong to the models about to be replaced, so they are
            // stopped before new models are built and cannot refill discarded series.
            foreach (var timer in _decimTimers.Values)
                timer.Stop();
            _decimTimers.Clear();

            // Theme colours are read on every build, so a rebuild after a theme switch picks up
            // the new colours.
            OxyColor gridClr = _OxyAppColor("PlotGridColor"); // Sub2 + alpha
            OxyColor textClr = _OxyAppColor("Sub2Color");     // Sub2 (без alpha)

            // Only the current mode's models are rebuilt. The other mode's models keep their last
            // state until that mode is chosen again.
            if (_isCombined) _BuildCombined(gridClr, textClr);
            else             _BuildSeparate(gridClr, textClr);

            // Visibility, threshold lines and range text are applied after the models exist,
            // because threshold lines are added as annotations to those models.
            _UpdateVisibility();
            _UpdateThresholds();
            _UpdateChartRange();

            // Подписываемся на изменение дальности по оси X через Dispatcher
            // (чтобы PlotView успел инициализироваться)
            Dispatcher.BeginInvoke(new Action(_SubscribeXAxisChanged),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }

        // ── Прерывание децимации точек при зуме/пане ─────────────────────────
        private void _OnXAxisChanged(object? sender, AxisChangedEventArgs e)
        {
            // Debounces zoom and pan on a time axis. Each change restarts a 200 ms timer for that
            // axis's model, so while the user keeps dragging nothing is refilled, and 200 ms after
            // the last change the series are rebuilt for the visible window.
            if (sender is not DateTimeAxis ax) return;

            // Определяем, к какой модели принадлежит эта ось
            PlotModel? ownerModel = (new[] { _modelMain, _modelHum, _modelTemp })
                .FirstOrDefault(m => m?.Axes.Contains(ax) == true);
            // An axis from a model that a rebuild has since replaced matches none of the current
            // model fields, so its late events end here.
            if (ownerModel == null) return;

            // Сбрасываем предыдущий таймер для этой модели
            if (_decimTimers.TryGetValue(ownerModel, out var oldTimer))
                oldTimer.Stop();

            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(200)
            };
            // The new timer replaces the stopped one in the dictionary, keeping at most one
            // pending timer per model.
            _decimTimers[ownerModel] = timer;

            timer.Tick += (s, _) =>
            {
                timer.Stop();
                // The timer stops itself so it fires once. A NaN axis range means the axis has not
                // been measured yet, and the refill is skipped.
                if (double.IsNaN(ax.ActualMinimum) || double.IsNaN(ax.ActualMaximum)) return;
                var from = DateTimeAxis.ToDateTime(ax.ActualMinimum);
                var to   = DateTimeAxis.ToDateTime(ax.ActualMaximum);
                _UpdateSeriesPoints(from, to, ownerModel);
            };
            timer.Start();
        }

        /// <summary>The models that the current mode shows; the other mode's models are stale.</summary>
        private IEnumerable<PlotModel> _ModelsInUse()
            => (_isCombined ? new[] { _modelMain } : new[] { _modelHum, _modelTemp }).OfType<PlotModel>();

        private void _SubscribeXAxisChanged()
        {
            // Detaching first keeps a second queued call from subscribing the same axis twice.
            foreach (var axis in _ModelsInUse().SelectMany(m => m.Axes.OfType<DateTimeAxis>()))
            {
                axis.AxisChanged -= _OnXAxisChanged;
                axis.AxisChanged += _OnXAxisChanged;
            }
        }

        /// <summary>
        /// Refills each series of the model (all models in use when null) with its own rows inside
        /// [from, to], thinned to MaxChartPoints, so zooming in shows the full detail.
        /// </summary>
        private void _UpdateSeriesPoints(DateTime from, DateTime to, PlotModel? model)
        {
            // With a null model, every model in use is refilled. Each series draws from its own
            // full Rows, not from the merged _visibleRows.
            foreach (var m in model != null ? new[] { model } : _ModelsInUse())
            {
                foreach (var series in m.Series.OfType<CsvLineSeries>())
                {
                    series.Points.Clear();
                    // Keeps the rows of the visible time window and thins them again. A narrow
                    // window holding 3,000 of 200,000 rows shows all 3,000, while the whole record
                    // is cut to 4,000.
                    var rows = _Decimate(series.Rows.Where(r => r.DateTime >= from && r.DateTime <= to).ToList(), MaxChartPoints);
                    // The series' first and last rows always stay, so the data extent that a
                    // double-click reset returns to is the whole record, not the zoomed window.
                    if (rows.FirstOrDefault() != series.Rows.First()) rows.Insert(0, series.Rows.First());
                    // When the window holds no rows, the first row is inserted into the empty list
                    // and the last one appended, so the series still has two points and Last()
                    // never runs on an empty list.
                    if (rows.Last() != series.Rows.Last()) rows.Add(series.Rows.Last());
                    foreach (var r in rows)
                        series.Points.Add(new DataPoint(DateTimeAxis.ToDouble(r.DateTime),
                            series.IsHum ? r.Humidity!.Value : r.Temperature!.Value));
                }
                // InvalidatePlot(true) makes OxyPlot re-read the changed point lists, not just
                // repaint.
                m.InvalidatePlot(true);
            }
        }

        private static void _RemoveThresholdAnnotations(PlotModel model)
        {
            // Removes only horizontal threshold lines. The calibration markers share the
            // LineAnnotation base type, so they are excluded by their own subclass. ToList takes a
            // copy first, so the collection is not changed while it is being enumerated.
            foreach (var ann in model.Annotations.OfType<LineAnnotation>().Where(a => a is not CalibrationMarker).ToList())
                model.Annotations.Remove(ann);
        }

        private void _ZoomToRecent(int hours)
        {
            // The window ends at the last visible row, not the current clock. For example, a last
            // row at 18:30 with hours = 6 zooms to 12:30–18:30.
            if (_visibleRows.Count == 0) return;
            DateTime to   = _visibleRows.Last().DateTime;
            DateTime from = to.AddHours(-hours);
            foreach (var m in _ModelsInUse())
                foreach (var axis in m.Axes.OfType<DateTimeAxis>())
                    axis.Zoom(DateTimeAxis.ToDouble(from), DateTimeAxis.ToDouble(to));
            // Refills the series at once for the new window instead of waiting for the debounce
            // timer.
            _UpdateSeriesPoints(from, to, null);
        }

        private void _BuildCombined(OxyColor gridClr, OxyColor textClr)
        {
            // One model with a shared time axis and two Y axes. The keys "Y_Hum" and "Y_Temp" bind
            // each series and each threshold line to the correct scale.
            _modelMain = new PlotModel { Background = OxyColors.Transparent };

            // Zoom and pan are disabled on the Y axes, so the wheel, rectangle zoom and pan act on
            // time only. The Y range changes only through scaling and reset.
            _yHumMain = new LinearAxis
            {
                Position             = AxisPosition.Left,
                Key                  = "Y_Hum",
                Title                = "Влажность, %",
                TitleFontSize        = 11,
                FontSize             = 11,
                TextColor            = _humOxy,
                TitleColor           = _humOxy,
                TicklineColor        = gridClr,
                MajorGridlineStyle   = LineStyle.Dash,
                MajorGridlineColor   = gridClr,
                IsZoomEnabled        = false,
                IsPanEnabled         = false
            };
            // The temperature axis sits on the right and draws no major grid lines, so only the
            // humidity grid shows.
            _yTempMain = new LinearAxis
            {
                Position             = AxisPosition.Right,
                Key                  = "Y_Temp",
                Title                = "Температура, °C",
                TitleFontSize        = 11,
                FontSize             = 11,
                TextColor            = _tempOxy,
                TitleColor           = _tempOxy,
                TicklineColor        = gridClr,
                MajorGridlineStyle   = LineStyle.None,
                IsZoomEnabled        = false,
                IsPanEnabled         = false
            };

            // Axes are added before the series that refer to them by key. Calibration markers go
            // in before the series.
            _modelMain.Axes.Add(_MakeXAxis(textClr, gridClr));
            _modelMain.Axes.Add(_yHumMain);
            _modelMain.Axes.Add(_yTempMain);
            _AddAllCalibrationMarkers(_modelMain);

            // Each slot adds one humidity and one temperature series to this model, coloured with
            // the slot's pair.
            _FillHumSeries(_modelMain,  "Y_Hum");
            _FillTempSeries(_modelMain, "Y_Temp");

            PlotViewMain.Model      = _modelMain;
            // Each plot view gets its own controller from _MakeController, so the mouse bindings
            // are the same on every chart.
            PlotViewMain.Controller = _MakeController();
        }

        private void _BuildSeparate(OxyColor gridClr, OxyColor textClr)
        {
            // --- Влажность ---
            _modelHum = new PlotModel { Background = OxyColors.Transparent };
            // Two models, one per quantity, each with a single Y axis on the left and no key.
            // Series and thresholds then use the model's default Y axis.
            _yHumSep = new LinearAxis
            {
                Position             = AxisPosition.Left,
                Title                = "Влажность, %",
                TitleFontSize        = 11,
                FontSize             = 11,
                TextColor            = _humOxy,
                TitleColor           = _humOxy,
                TicklineColor        = gridClr,
                MajorGridlineStyle   = LineStyle.Dash,
                MajorGridlineColor   = gridClr,
                IsZoomEnabled        = false,
                IsPanEnabled         = false
            };
            // Each separate model has its own time axis, so zooming one chart does not move the
            // other.
            _modelHum.Axes.Add(_MakeXAxis(textClr, gridClr));
            _modelHum.Axes.Add(_yHumSep);
            _AddAllCalibrationMarkers(_modelHum);
            _FillHumSeries(_modelHum, null);
            PlotViewHum.Model      = _modelHum;
            PlotViewHum.Controller = _MakeController();

            // --- Температура ---
            _modelTemp = new PlotModel { Background = OxyColors.Transparent };
            // Same layout as the humidity axis, only with temperature colours and title.
            _yTempSep = new LinearAxis
            {
                Position             = AxisPosition.Left,
                Title                = "Температура, °C",
                TitleFontSize        = 11,
                FontSize             = 11,
                TextColor            = _tempOxy,
                TitleColor           = _tempOxy,
                TicklineColor        = gridClr,
                MajorGridlineStyle   = LineStyle.Dash,
                MajorGridlineColor   = gridClr,
                IsZoomEnabled        = false,
                IsPanEnabled         = false
            };
            _modelTemp.Axes.Add(_MakeXAxis(textClr, gridClr));
            _modelTemp.Axes.Add(_yTempSep);
            _AddAllCalibrationMarkers(_modelTemp);
            _FillTempSeries(_modelTemp, null);
            PlotViewTemp.Model      = _modelTemp;
            PlotViewTemp.Controller = _MakeController();
        }

        // ── Маркеры калибровки ────────────────────────────────────────────────
        // Группируем по устройству + дата, чтобы разные устройства/даты
        // не порождали ложные маркеры при чередовании строк.

        /// <summary>
        /// Разбивает строки на группы (устройство + дата).
        /// Каждая группа — отдельный файл/период.
        /// </summary>
        private static List<List<CsvRow>> _GroupByDeviceDate(List<CsvRow> rows)
            => rows
                .GroupBy(r => r.DeviceKey + "|" + r.DateTime.Date.ToString("yyyyMMdd"))
                .Select(g => g.ToList())
                .ToList();

        /// <summary>
        /// Добавляет маркер в каждой точке смены калибровки:
        /// вертикальная линия и текст у верхней границы справа от неё.
        /// </summary>
        private static void _AddCalibrationMarkers(PlotModel model, List<CsvRow> rows)
        {
            // Walks one group's rows in time order and adds a vertical marker at each row whose
            // calibration differs from the previous one. For example, calibrations A, A, B, B, A
            // give markers at the third and fifth rows. A group with fewer than two rows cannot
            // contain a change.
            if (rows.Count < 2) return;
            // Null calibration is treated as empty text, so rows without a calibration line before
            // them count as one unchanged value.
            string? prevCalib = rows[0].Calibration ?? "";
            for (int i = 1; i < rows.Count; i++)
            {
                string? curCalib = rows[i].Calibration ?? "";
                if (curCalib == prevCalib) { continue; }

                var curRow = rows[i];

                // Текст: сокращённый ключ калибровки (до 14 символов)
                string labelText = curCalib!.Length > 14
                    ? curCalib.Substring(0, 14) + "…"
                    : curCalib;

                // The marker sits at the first row of the new calibration. Its label, shortened to
                // 14 characters plus an ellipsis, is drawn top-left of the line.
                model.Annotations.Add(new CalibrationMarker
                {
                    Type                 = LineAnnotationType.Vertical,
                    X                    = DateTimeAxis.ToDouble(curRow.DateTime),
                    Color                = OxyColor.FromArgb(180, 255, 220, 80),
                    StrokeThickness      = 1.5,
                    LineStyle            = LineStyle.Dash,
                    Text                 = "▶ " + labelText,
                    TextColor            = OxyColor.FromArgb(200, 255, 220, 80),
                    TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Left,
                    TextVerticalAlignment   = OxyPlot.VerticalAlignment.Top
                });

                // The baseline moves to the new value, so only the next change produces a marker,
                // not every later row.
                prevCalib = curCalib;
            }
        }

        private void _AddAllCalibrationMarkers(PlotModel model)
        {
            // _visibleRows is sorted by time and GroupBy keeps the source order, so each
            // device-and-day group reaches the marker scan in chronological order.
            foreach (var group in _GroupByDeviceDate(_visibleRows))
                _AddCalibrationMarkers(model, group);
        }

        // ─ Децимация точек для производительности графика ────────────────────
        // Если строк > max, берём равномерную выборку по индексу.
        private static List<CsvRow> _Decimate(List<CsvRow> rows, int max = MaxChartPoints)
        {
            // Takes max rows at evenly spaced indices i·count/max. For example, 10,000 rows with
            // max 4,000 pick 0, 2, 5, 7, …, 9997, so the last row may be skipped. The long cast
            // keeps i·count from overflowing: 3,999 × 600,000 exceeds int.MaxValue.
            if (rows.Count <= max) return rows;
            // Равномерная выборка по индексу
            return Enumerable.Range(0, max)
                .Select(i => rows[(int)((long)i * rows.Count / max)])
                .ToList();
        }

        private void _FillHumSeries(PlotModel model, string? yKey)
        {
            // Point markers are drawn only when all visible rows together number 2,000 or fewer,
            // counted across all slots rather than per series.
            bool useMarkers = _visibleRows.Count <= 2_000;
            foreach (var slot in _compareSlots)
            {
                var color     = slot.HumColor;
                // Rows without a humidity value are left out of both the points and the series'
                // Rows, so the later refill and the tracker never meet a null humidity.
                var humRows   = slot.Rows.Where(r => r.Humidity.HasValue).ToList();
                if (!humRows.Any()) continue;
                // The series keeps its complete row list. Zoom refills and the tracker text read
                // from it, while Points only ever holds a thinned subset.
                var series = new CsvLineSeries
                {
                    Rows            = humRows,
                    IsHum           = true,
                    Color           = color,
                    StrokeThickness = 1.5,
                    MarkerType      = useMarkers ? MarkerType.Circle : MarkerType.None,
                    MarkerSize      = 2.5,
                    MarkerFill      = OxyColors.White,
                    MarkerStroke    = color,
                    TrackerFormatString = "{4}",
                };
                // The key is set only in combined mode. In separate mode the series uses the
                // model's single Y axis.
                if (yKey != null) series.YAxisKey = yKey;
                // The first fill thins the whole record to at most MaxChartPoints. Finer detail
                // comes later from _UpdateSeriesPoints when the user zooms.
                foreach (var r in _Decimate(humRows))
                    series.Points.Add(new DataPoint(DateTimeAxis.ToDouble(r.DateTime), r.Humidity!.Value));
                model.Series.Add(series);
            }
        }

        private void _FillTempSeries(PlotModel model, string? yKey)
        {
            // Same steps as _FillHumSeries, using each slot's temperature colour and rows that
            // have a temperature value.
            bool useMarkers = _visibleRows.Count <= 2_000;
            foreach (var slot in _compareSlots)
            {
                var color     = slot.TempColor;
                var tempRows  = slot.Rows.Where(r => r.Temperature.HasValue).ToList();
                if (!tempRows.Any()) continue;
                var series = new CsvLineSeries
                {
                    Rows            = tempRows,
                    IsHum           = false,
                    Color           = color,
                    StrokeThickness = 1.5,
                    MarkerType      = useMarkers ? MarkerType.Circle : MarkerType.None,
                    MarkerSize      = 2.5,
                    MarkerFill      = OxyColors.White,
                    MarkerStroke    = color,
                    TrackerFormatString = "{4}",
                };
                if (yKey != null) series.YAxisKey = yKey;
                foreach (var r in _Decimate(tempRows))
                    series.Points.Add(new DataPoint(DateTimeAxis.ToDouble(r.DateTime), r.Temperature!.Value));
                model.Series.Add(series);
            }
        }

        /// <summary>
        /// Time axis labelled with time over day and month on two lines. It is the only axis with
        /// zoom and pan enabled.
        /// </summary>
        private DateTimeAxis _MakeXAxis(OxyColor textClr, OxyColor gridClr) =>
            new DateTimeAxis
            {
                Position             = AxisPosition.Bottom,
                StringFormat         = "HH:mm\ndd.MM",
                TitleFontSize        = 11,
                FontSize             = 10,
                TextColor            = textClr,
                TitleColor           = textClr,
                TicklineColor        = gridClr,
                MajorGridlineStyle   = LineStyle.Dash,
                MajorGridlineColor   = gridClr,
                IsZoomEnabled        = true,
                IsPanEnabled         = true
            };

        // Контроллер графика: все стандартные привязки снимаются,
        // затем назначаются свои.
        private static PlotController _MakeController()
        {
            // UnbindAll removes OxyPlot's default mouse and keyboard bindings, so only the
            // gestures bound here work.
            var c = new PlotController();
            // Resulting gestures: hover shows the snapped tracker, the wheel zooms, a left drag
            // zooms to a rectangle, a right drag pans, and a left double-click resets the axes.
            // The single and double left click are told apart by click count.
            c.UnbindAll();
            c.BindMouseEnter(PlotCommands.HoverSnapTrack);
            c.BindMouseWheel(PlotCommands.ZoomWheel);
            // Левая кнопка — прямоугольное выделение (зум)
            c.BindMouseDown(OxyMouseButton.Left,  OxyModifierKeys.None, PlotCommands.ZoomRectangle);
            // Правая кнопка — пан
            c.BindMouseDown(OxyMouseButton.Right, OxyModifierKeys.None, PlotCommands.PanAt);
            // Двойной клик
            c.BindMouseDown(OxyMouseButton.Left,  OxyModifierKeys.None, 2, PlotCommands.ResetAt);
            return c;
        }

        private void _UpdateVisibility()
        {
            // Shows exactly one of the two plot hosts, matching _isCombined.
            PlotViewMain.Visibility      = _isCombined ? Visibility.Visible   : Visibility.Collapsed;
            SeparatePlotsGrid.Visibility = _isCombined ? Visibility.Collapsed : Visibility.Visible;
            // The empty-state panel is shown whenever there are no visible rows, in either mode.
            EmptyChartState.Visibility   = _visibleRows.Any() ? Visibility.Collapsed : Visibility.Visible;

            // The button is labelled with the mode it switches to, translated through the
            // localization service.
            BtnQuickCombine.Content = QuavaRix.Services.LocalizationService.Translate(_isCombined ? "Два графика" : "Один график");
        }

        // ── Быстрая настройка диапазона X ─────────────────────────────────────
        private void BtnRange1h_Click(object sender, RoutedEventArgs e) => _ZoomToRecent(1);
        /// <summary>
        /// Quick range buttons zoom to the last 1, 6 or 24 hours of data, and "All" does a full
        /// reset through _ResetZoom.
        /// </summary>
        private void BtnRange6h_Click(object sender, RoutedEventArgs e) => _ZoomToRecent(6);
        private void BtnRange24h_Click(object sender, RoutedEventArgs e) => _ZoomToRecent(24);
        private void BtnRangeAll_Click(object sender, RoutedEventArgs e) => _ResetZoom();

        private void BtnQuickCombine_Click(object sender, RoutedEventArgs e)
        {
            // The checkbox is synced under suppression, so CbCombine_Changed does not call
            // _BuildChart a second time for the same toggle.
            _isCombined          = !_isCombined;
            _suppressEvents      = true;
            CbCombine.IsChecked  = _isCombined;
            _suppressEvents      = false;
            _BuildChart();
        }

        // ── Прятать / показать боковую панель ────────────────────────────────
        private void BtnToggleSidePanel_Click(object sender, RoutedEventArgs e)
        {
            // The flag records whether the panel is being hidden now. The column width goes to 0
            // so the charts take the freed space, and back to 300 when the panel returns.
            bool hidden = SidePanel.Visibility == Visibility.Visible;
            SidePanel.Visibility      = hidden ? Visibility.Collapsed : Visibility.Visible;
            SidePanelColumn.Width     = hidden ? new GridLength(0) : new GridLength(300);
            BtnToggleSidePanel.Content = QuavaRix.Services.LocalizationService.Translate(hidden ? "Показать настройки" : "Скрыть настройки");
        }

        // ── Пороги ────────────────────────────────────────────────────────────
        private void _UpdateThresholds()
        {
            // Removes the old threshold lines from the models in use, then adds one line for each
            // enabled and parsable limit. In combined mode, humidity limits go to the left axis
            // and temperature limits to the right.
            if (_isCombined)
            {
                if (_modelMain == null) return;
                _RemoveThresholdAnnotations(_modelMain);
                _AddThr(_modelMain, TbThrHumMax,  CbThrHumMax,  _humThr,  "Y_Hum");
                _AddThr(_modelMain, TbThrHumMin,  CbThrHumMin,  _humThr,  "Y_Hum");
                _AddThr(_modelMain, TbThrTempMax, CbThrTempMax, _tempThr, "Y_Temp");
                _AddThr(_modelMain, TbThrTempMin, CbThrTempMin, _tempThr, "Y_Temp");
                // InvalidatePlot(false) only repaints, since series data did not change.
                _modelMain.InvalidatePlot(false);
            }
            else
            {
                // Each separate model gets only its own pair of limits. A null model, before the
                // first build in this mode, is skipped.
                if (_modelHum != null)
                {
                    _RemoveThresholdAnnotations(_modelHum);
                    _AddThr(_modelHum, TbThrHumMax, CbThrHumMax, _humThr,  null);
                    _AddThr(_modelHum, TbThrHumMin, CbThrHumMin, _humThr,  null);
                    _modelHum.InvalidatePlot(false);
                }
                if (_modelTemp != null)
                {
                    _RemoveThresholdAnnotations(_modelTemp);
                    _AddThr(_modelTemp, TbThrTempMax, CbThrTempMax, _tempThr, null);
                    _AddThr(_modelTemp, TbThrTempMin, CbThrTempMin, _tempThr, null);
                    _modelTemp.InvalidatePlot(false);
                }
            }
        }

        private static void _AddThr(PlotModel model, System.Windows.Controls.TextBox tb,
            System.Windows.Controls.CheckBox cb, OxyColor color, string? yKey)
        {
            // Nothing is drawn when the checkbox is unchecked or the text does not parse. A comma
            // decimal separator is accepted.
            if (cb?.IsChecked != true) return;
            if (!double.TryParse(tb.Text.Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out double val)) return;

            // The line is labelled with its value, with up to two decimals and no trailing zeros.
            // For example, 45.678 shows as "45.68" and 45 as "45".
            var ann = new LineAnnotation
            {
                Type                    = LineAnnotationType.Horizontal,
                Y                       = val,
                Color                   = color,
                StrokeThickness         = 1.8,
                LineStyle               = LineStyle.Dash,
                TextColor               = color,
                Text                    = val.ToString("0.##", CultureInfo.InvariantCulture),
                TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Right,
                TextVerticalAlignment   = OxyPlot.VerticalAlignment.Top
            };
            // The key ties the line to the humidity or temperature axis in combined mode. Without
            // it the line uses the model's default Y axis.
            if (yKey != null) ann.YAxisKey = yKey;
            model.Annotations.Add(ann);
        }

        // ── Масштаб по диапазону данных с отступом ────────────────────────────
        private void _ScaleByData()
        {
            // Fits the Y axes to all visible rows, not to the zoomed time window. Each axis gets
            // 8% of its value range as padding, with at least 0.5.
            var humVals  = _visibleRows
                .Where(r => r.Humidity.HasValue)
                .Select(r => r.Humidity!.Value).ToList();
            var tempVals = _visibleRows
                .Where(r => r.Temperature.HasValue)
                .Select(r => r.Temperature!.Value).ToList();

            // Отступ 8% от размаха диапазона
            if (humVals.Any())
            {
                double lo  = humVals.Min(), hi = humVals.Max();
                // For example, humidity from 40 to 60 gives 20 × 0.08 = 1.6, an axis of 38.4–61.6.
                // A flat 50 gives the minimum 0.5 padding, an axis of 49.5–50.5, which keeps the
                // range from being empty.
                double pad = Math.Max((hi - lo) * 0.08, 0.5);
                _SetYAxisRange(_isCombined ? _yHumMain : _yHumSep,
                               lo - pad, hi + pad);
            }
            if (tempVals.Any())
            {
                double lo  = tempVals.Min(), hi = tempVals.Max();
                double pad = Math.Max((hi - lo) * 0.08, 0.5);
                _SetYAxisRange(_isCombined ? _yTempMain : _yTempSep,
                               lo - pad, hi + pad);
            }

            // All three models are repainted. A model of the inactive mode, or one not yet built,
            // is either skipped by the null check or repainted without effect on the visible
            // chart.
            _modelMain?.InvalidatePlot(false);
            _modelHum?.InvalidatePlot(false);
            _modelTemp?.InvalidatePlot(false);
        }

        // ── Применить введённый вручную диапазон ─────────────────────────────
        private void _ApplyManualScale()
        {
            // All four fields must parse, or a warning appears and no axis changes. A pair with
            // min ≥ max is then skipped silently by _SetYAxisRange.
            if (!double.TryParse(TbHumScaleMin.Text.Replace(',', '.'),  NumberStyles.Float, CultureInfo.InvariantCulture, out double humMin)  ||
                !double.TryParse(TbHumScaleMax.Text.Replace(',', '.'),  NumberStyles.Float, CultureInfo.InvariantCulture, out double humMax)  ||
                !double.TryParse(TbTempScaleMin.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double tempMin) ||
                !double.TryParse(TbTempScaleMax.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double tempMax))
            {
                MessageBox.Show("Проверьте формат значений масштаба.", "Ошибка",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The limits go to the axes of the current mode only.
            if (_isCombined)
            {
                _SetYAxisRange(_yHumMain,  humMin,  humMax);
                _SetYAxisRange(_yTempMain, tempMin, tempMax);
                _modelMain?.InvalidatePlot(false);
            }
            else
            {
                _SetYAxisRange(_yHumSep,  humMin,  humMax);
                _SetYAxisRange(_yTempSep, tempMin, tempMax);
                _modelHum?.InvalidatePlot(false);
                _modelTemp?.InvalidatePlot(false);
            }
        }

        private void _ResetZoom()
        {
            // Stops pending refills first, so a timer from an earlier zoom cannot shrink the
            // series after the reset.
            foreach (var timer in _decimTimers.Values) timer.Stop();
            _decimTimers.Clear();

            // NaN minimum and maximum return the Y axes to automatic range, undoing both
            // _ScaleByData and manual scaling.
            foreach (var axis in new[] { _yHumMain, _yTempMain, _yHumSep, _yTempSep }
                .Where(a => a != null))
            {
                axis!.Minimum = double.NaN;
                axis.Maximum  = double.NaN;
            }
            // ResetAllAxes drops the zoom and pan on every axis, time included, in every built
            // model.
            _modelMain?.ResetAllAxes();
            _modelMain?.InvalidatePlot(false);
            _modelHum?.ResetAllAxes();
            _modelHum?.InvalidatePlot(false);
            _modelTemp?.ResetAllAxes();
            _modelTemp?.InvalidatePlot(false);

            // Также сбрасываем децимацию — показываем все точки
            if (_visibleRows.Any())
                _UpdateSeriesPoints(_visibleRows.First().DateTime, _visibleRows.Last().DateTime, null);
        }

        // Безопасная установка диапазона — защита от inf/NaN/invalid range
        private static void _SetYAxisRange(LinearAxis? axis, double minimum, double maximum)
        {
            // Ignores a missing axis, non-finite limits and an empty or reversed range, leaving
            // that axis unchanged.
            if (axis == null) return;
            if (double.IsNaN(minimum) || double.IsNaN(maximum) ||
                double.IsInfinity(minimum) || double.IsInfinity(maximum) ||
                minimum >= maximum) return;

            axis.Minimum = minimum;
            axis.Maximum = maximum;
            // Reset clears any zoom on the axis, so the new fixed minimum and maximum take effect
            // at once.
            axis.Reset();
        }

        // ── Панель анализа ────────────────────────────────────────────────────
        private void _UpdateAnalysis()
        {
            // Statistics cover all visible rows across every slot. Each quantity ignores the rows
            // that lack it.
            var humVals  = _visibleRows.Where(r => r.Humidity.HasValue).Select(r => r.Humidity!.Value).ToList();
            var tempVals = _visibleRows.Where(r => r.Temperature.HasValue).Select(r => r.Temperature!.Value).ToList();

            if (humVals.Any())
            {
                // Formatted with the Russian culture, so the decimal separator is a comma.
                // Humidity gets two decimals and temperature one, for example 45.678 as "45,68"
                // and 21.34 as "21,3".
                TbHumMin.Text = humVals.Min().ToString("F2", _ru);
                TbHumAvg.Text = humVals.Average().ToString("F2", _ru);
                TbHumMax.Text = humVals.Max().ToString("F2", _ru);
            }
            else TbHumMin.Text = TbHumAvg.Text = TbHumMax.Text = "—";

            if (tempVals.Any())
            {
                TbTempMin.Text = tempVals.Min().ToString("F1", _ru);
                TbTempAvg.Text = tempVals.Average().ToString("F1", _ru);
                TbTempMax.Text = tempVals.Max().ToString("F1", _ru);
            }
            else TbTempMin.Text = TbTempAvg.Text = TbTempMax.Text = "—";

            // Counts distinct non-empty calibration values among the visible rows, not the number
            // of changes. A, B, A counts as 2.
            TbAnalysisInfo.Text = _visibleRows.Any()
                ? $"Точек: {_visibleRows.Count}  •  Калибровок: " +
                  $"{_visibleRows.Select(r => r.Calibration).Distinct().Count(c => !string.IsNullOrEmpty(c))}"
                : "";
        }

        // ── Диапазон времени ──────────────────────────────────────────────────
        private void _UpdateChartRange()
        {
            // Same span rule as the device info: one date with two times when start and end fall
            // on the same day, full stamps otherwise.
            if (_visibleRows.Count == 0) { TbChartRange.Text = ""; return; }
            var first = _visibleRows.First();
            var last  = _visibleRows.Last();
            TbChartRange.Text = first.DateTime.Date == last.DateTime.Date
                ? $"{first.DateTime:dd.MM.yyyy}   {first.DateTime:HH:mm} – {last.DateTime:HH:mm}"
                : $"{first.DateTime:dd.MM.yyyy HH:mm} – {last.DateTime:dd.MM.yyyy HH:mm}";
        }

        // ── Обработчики событий ───────────────────────────────────────────────
        private void BtnOpenFile_Click(object sender, RoutedEventArgs e)
        {
            // "All files" is offered too. A non-CSV file picked there goes to _LoadFile, and if no
            // rows parse it ends at the "no data" message.
            var dlg = new OpenFileDialog
            {
                Filter = "CSV файлы (*.csv)|*.csv|Все файлы (*.*)|*.*",
                Title  = "Открыть файл авто-записи"
            };
            if (dlg.ShowDialog() == true) _LoadFile(dlg.FileName);
        }

        private void BtnOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            // Папка выбирается через OpenFileDialog: берётся папка выбранного файла.
            var dlg = new OpenFileDialog
            {
                Title       = "Выберите любой CSV файл из нужной папки",
                Filter      = "CSV файлы (*.csv)|*.csv|Все файлы (*.*)|*.*",
            };
            if (dlg.ShowDialog() == true)
            {
                // Берём папку из имени выбранного файла
                string folder = System.IO.Path.GetDirectoryName(dlg.FileName)!;
                if (!string.IsNullOrEmpty(folder))
                    _LoadFolder(folder);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        private void CbCombine_Changed(object sender, RoutedEventArgs e)
        {
            // Ignored while muted, for example during InitializeComponent or when
            // BtnQuickCombine_Click syncs the checkbox.
            if (_suppressEvents) return;
            _isCombined = CbCombine.IsChecked == true;
            _BuildChart();
        }

        private void BtnScale_Click(object sender, RoutedEventArgs e)    => _ScaleByData();
        private void BtnApplyScale_Click(object sender, RoutedEventArgs e) => _ApplyManualScale();
        private void BtnResetZoom_Click(object sender, RoutedEventArgs e) => _ResetZoom();

        /// <summary>
        /// Any change to a threshold checkbox or value rebuilds all threshold lines from the
        /// current control state.
        /// </summary>
        private void CbThreshold_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressEvents) return;
            _UpdateThresholds();
        }

        private void TbThreshold_Changed(object sender, TextChangedEventArgs e)
        {
            if (_suppressEvents) return;
            _UpdateThresholds();
        }

        // Выбрали другое устройство → обновляем список дат и загружаем
        private async void CbFilterDevice_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Choosing a device fills the date list with that device's dates, muted so the date
            // handler does not fire, then loads the first date.
            if (_suppressEvents) return;
            if (CbFilterDevice.SelectedItem is not string deviceKey) return;

            _suppressEvents = true;
            var dates = _scannedFiles
                .Where(f => f.DeviceKey == deviceKey)
                .SelectMany(f => f.Dates)
                .Distinct()
                .OrderBy(_DateKey)
                .ToList();
            CbFilterDate.ItemsSource   = dates;
            CbFilterDate.SelectedIndex = dates.Any() ? 0 : -1;
            _suppressEvents = false;

            // A device whose file list has no dates loads nothing. Scanned files always have at
            // least one date, so some date is normally selected.
            if (CbFilterDate.SelectedItem is string firstDate)
                await _LoadSelectedDataAsync(deviceKey, firstDate);
        }

        // Выбрали другую дату → загружаем нужный файл
        private async void CbFilterDate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Loads the pair currently selected in both comboboxes. _LoadSelectedDataAsync drops
            // the request if a load is already running.
            if (_suppressEvents) return;
            if (CbFilterDevice.SelectedItem is not string deviceKey) return;
            if (CbFilterDate.SelectedItem   is not string date)      return;

            await _LoadSelectedDataAsync(deviceKey, date);
        }

        // ── Drag & Drop ───────────────────────────────────────────────────────
        private void Window_DragEnter(object sender, DragEventArgs e)
        {
            // Shows the copy cursor only for file drops. Other data is refused.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void Window_Drop(object sender, DragEventArgs e)
        {
            // Only the first dropped path is used. A folder is scanned, a .csv file is loaded in
            // any letter case, and anything else is ignored.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths == null || paths.Length == 0) return;
            string dropped = paths[0];
            if (Directory.Exists(dropped)) _LoadFolder(dropped);
            else if (File.Exists(dropped) &&
                     string.Equals(Path.GetExtension(dropped), ".csv", StringComparison.OrdinalIgnoreCase))
                _LoadFile(dropped);
        }

        // =====================================================================
        // ── Внутренние классы ─────────────────────────────────────────────────
        private class CsvRow
        {
            /// <summary>
            /// One parsed data line. A numeric field is null when its column is missing or its cell
            /// does not parse, while the timestamp is always present.
            /// </summary>
            public DateTime DateTime;
            public double?  Humidity, Temperature, K, Freq;
            /// <summary>
            /// Device name, serial and calibration are copied from the file's metadata lines.
            /// FileName is the bare file name, used as the device-key fallback.
            /// </summary>
            public string?  Calibration, DeviceName, SerialNumber, FileName;

            // Ключ устройства для группировки / маркеров. Without name and serial it falls back to
            // the file name, as ScannedFile's key does, so a folder's scan key finds its rows.
            public string DeviceKey => AutoRecordExplorerWindow.BuildDeviceKey(
                DeviceName, SerialNumber, FileName ?? "Неизвестный");
        }

        /// <summary>Лёгкая запись панели сравнения: устройство + дата + данные + цвета серий.</summary>
        private class CompareSlot
        {
            /// <summary>
            /// DeviceKey and Date together identify a slot. Adding compare periods uses them to
            /// skip duplicates.
            /// </summary>
            public string    DeviceKey = "";  // "Имя (С/Н)" или просто имя
            public string    Date      = "";  // dd.MM.yyyy
            /// <summary>
            /// The slot's rows, ordered by time. They are the source for both series of the slot
            /// and for its share of _visibleRows.
            /// </summary>
            public List<CsvRow> Rows   = new();
            /// <summary>
            /// Colours assigned when the slot is created. The panel dot uses HumColor.
            /// </summary>
            public OxyColor  HumColor;
            public OxyColor  TempColor;
            /// <summary>Отображаемый ключ — дата и сокращённый до 20 символов DeviceKey.</summary>
            public string    Label
            {
                get
                {
                    // For example, a 25-character key shows its first 20 characters followed by
                    // "…", after the date and two spaces.
                    string dk = DeviceKey.Length > 20
                        ? DeviceKey.Substring(0, 20) + "…"
                        : DeviceKey;
                    return Date + "  " + dk;
                }
            }
        }

        // Лёгкая запись для быстрого сканирования — только имена и даты, без полного парсинга строк
        private class ScannedFile
        {
            /// <summary>
            /// Result of the cheap scan of one file. Dates holds distinct dd.MM.yyyy strings in
            /// date order.
            /// </summary>
            public string       Path         = "";
            public string       DeviceName   = "";
            public string       SerialNumber = "";
            public List<string> Dates        = new();

            // Ключ устройства через общий статический метод
            public string DeviceKey => AutoRecordExplorerWindow.BuildDeviceKey(
                DeviceName, SerialNumber, System.IO.Path.GetFileName(Path));
        }

        /// <summary>
        /// Line series that keeps its full source rows next to its thinned points. The rows let
        /// zoom refills restore detail and let the tracker show every field of a row.
        /// </summary>
        private class CsvLineSeries : LineSeries
        {
            public List<CsvRow> Rows  = new();
            /// <summary>
            /// Chooses which value the refill plots and which line the tracker shows first:
            /// humidity when true, temperature otherwise.
            /// </summary>
            public bool          IsHum;

            public override OxyPlot.TrackerHitResult GetNearestPoint(ScreenPoint point, bool interpolate)
            {
                // OxyPlot finds the nearest drawn point first. The row is then looked up by time
                // among all of the series' rows, including any that thinning left out of Points.
                var hit = base.GetNearestPoint(point, interpolate);
                if (hit == null || Rows == null || !Rows.Any()) return hit;

                DateTime hitDt = DateTimeAxis.ToDateTime(hit.DataPoint.X);
                // The row with the smallest absolute time difference wins. For equal distances,
                // the ordered sort keeps the earlier row in list order.
                var row = Rows
                    .OrderBy(r => Math.Abs((r.DateTime - hitDt).TotalSeconds))
                    .FirstOrDefault();
                if (row == null) return hit;

                // Lines appear only for present values: the quantity, the time, then calibration,
                // K with five decimals and frequency with three, all in Russian number format.
                var sb = new StringBuilder();
                if (IsHum)
                    sb.AppendLine($"Влажность: {row.Humidity?.ToString("F2", AutoRecordExplorerWindow._ru) ?? "—"} %");
                else
                    sb.AppendLine($"Температура: {row.Temperature?.ToString("F1", AutoRecordExplorerWindow._ru) ?? "—"} °C");

                sb.AppendLine($"Время: {row.DateTime:HH:mm:ss}");
                if (!string.IsNullOrEmpty(row.Calibration))
                    sb.AppendLine($"Калибровка: {row.Calibration}");
                if (row.K.HasValue)
                    sb.AppendLine($"K: {row.K.Value.ToString("F5", AutoRecordExplorerWindow._ru)}");
                if (row.Freq.HasValue)
                    sb.Append($"Fрез: {row.Freq.Value.ToString("F3", AutoRecordExplorerWindow._ru)} МГц");

                // The built text replaces the default tracker text. TrimEnd removes the trailing
                // newline that the last AppendLine leaves.
                hit.Text = sb.ToString().TrimEnd();
                return hit;
            }
        }

        /// <summary>
        /// Маркер калибровки: вертикальная линия + текст у верхней границы.
        /// Отдельный тип нужен, чтобы отличать маркеры от пороговых линий.
        /// </summary>
        private class CalibrationMarker : LineAnnotation { }
    }
}
