/*
 * Runs one device panel: it polls a measuring device over a serial Modbus link on a background
 * thread, shows humidity and temperature with alarm limits, keeps a time-windowed history that it
 * draws with OxyPlot, and can append readings to a CSV file. StartPolling opens the port and
 * starts _PollLoop. Each cycle the loop reads measurements, appends history points at the
 * configured interval, writes auto-save rows, and hands the reading to the UI thread through
 * _UiInvoke, where _UpdateUi, _CheckAlarms and _UpdateGraph run. The history list is shared
 * between the poll thread and the UI thread under _historyLock. The volatile _running and _alive
 * flags tell the loop when to stop and the UI helpers when to do nothing. Card text boxes, the
 * port combo and the auto-save dialog write straight into the shared config objects and persist
 * them through the saveSettings callback.
 */
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuavaRix.Models;
using QuavaRix.Services;

namespace QuavaRix
{
    public partial class DevicePanel : UserControl
    {
        // ================================================================
        // ALIVE FLAG
        // ================================================================
        private volatile bool _alive = true;

        // ================================================================
        // СОСТОЯНИЕ
        // ================================================================
        private DeviceConfig _cfg;
        /// <summary>
        /// Calibration descriptions keyed by table kind code, passed to
        /// CalibrationService.GetDescription when a V2 device lists its tables.
        /// </summary>
        private Dictionary<int, string> _calibrations;
        private AppSettings _globalSettings;
        private Action _saveSettings;

        /// <summary>
        /// Created in StartPolling and dropped in StopPolling. The poll thread and the calibration
        /// writer read this field at the moment they run, so after a stop they see null and skip
        /// device calls.
        /// </summary>
        private ModbusService _modbus;
        /// <summary>
        /// Names the one thread allowed to poll. The loop compares itself to this field every
        /// cycle, so a newer start retires an older thread.
        /// </summary>
        private Thread _pollThread;
        /// <summary>
        /// Volatile because the UI thread clears it in StopPolling while the poll thread reads it
        /// in its loop condition and before reconnecting.
        /// </summary>
        private volatile bool _running;

        // Режим графика (комбинированный / раздельный)
        private bool _isCombined;

        // История измерений (ключ кеша задаётся владельцем панели)
        internal string HistoryCacheKey { get; set; }
        /// <summary>
        /// Points are appended in time order by the poll loop and trimmed from the front to the
        /// NMinutes window. The tracker's binary search depends on this ascending order. All access
        /// goes through _historyLock.
        /// </summary>
        private readonly LinkedList<MeasurePoint> _history = new LinkedList<MeasurePoint>();
        private readonly object _historyLock = new object();
        /// <summary>
        /// Reusable buffer that _UpdateGraph refills from a history snapshot. Both series hold a
        /// reference to it for tracker lookups, so its contents change whenever the graph is
        /// redrawn.
        /// </summary>
        private MeasurePoint[] _histSnapshot = new MeasurePoint[0];

        // График комбинированный
        private PlotModel _plotModel;
        /// <summary>
        /// Series and axes of the combined chart. Both series live in one model, and each one is
        /// tied to its own Y axis through the Y_Hum and Y_Temp keys.
        /// </summary>
        private FastLineSeries _humSeries, _tempSeries;
        private DateTimeAxis _xAxis;
        private LinearAxis _yAxis, _yAxisRight;

        // График раздельный (два объекта)
        private PlotModel _plotModelHum, _plotModelTemp;
        private FastLineSeries _humSeriesSep, _tempSeriesSep;
        private DateTimeAxis _xAxisHum, _xAxisTemp;
        private LinearAxis _yAxisHum, _yAxisTemp;

        // Состояние тревог
        private bool _alarmActive = false;
        /// <summary>
        /// Tracks whether the last cycle had data, so the connection-up and connection-lost events
        /// are each logged once per transition and not on every cycle.
        /// </summary>
        private bool _wasConnected = false;
        /// <summary>
        /// Set from the restart click until the delayed StartPolling runs, so a repeated click
        /// cannot queue a second restart.
        /// </summary>
        private volatile bool _restarting = false;
        private string _lastAlarmMsg = "";

        // Реестр всех таблиц прибора
        private Dictionary<string, CalibEntry> _calibEntries = new Dictionary<string, CalibEntry>();

        // Фактически активная таблица калибровки, читаемая с прибора.
        // Обновляется при опросе и определяет BH/B.dat в авто-записи.
        private CalibEntry _activeCalibEntry = null;

        // Таблица, записанная в CSV последней (для обнаружения смены калибровки)
        private CalibEntry _autoSaveLastCalib = null;

        // Авто-запись
        private const string _portNone = "-- Не выбрано --";
        /// <summary>
        /// Display labels for port names, filled from App.PortLabels and from serial numbers read
        /// here. It is locked on every read and write.
        /// </summary>
        private readonly Dictionary<string, string> _portLabels = new Dictionary<string, string>();
        /// <summary>
        /// Time of the last CSV row. MinValue makes the first eligible cycle write at once.
        /// </summary>
        private DateTime _lastAutoSave = DateTime.MinValue;

        // Серийный номер
        private string _serialNumber = "";
        private string _firmwareVersion = "";
        /// <summary>
        /// Reset on each StartPolling. It makes EventLogger.StartSession run once per polling
        /// session, after the serial number first comes back non-empty.
        /// </summary>
        private volatile bool _sessionLogged = false;

        // Внешний журнал событий
        private LogWindow _logWindow;

        // Сворачивание блоков
        private int _calibCheckCounter = 0;   // каждые 10 циклов ≈ 10 с
        private int _nullReadCount = 0;       // для автопереподключения
        private int _viewMode = 0;            // 0=обычный, 1=только график, 2=только показания
        /// <summary>
        /// Guards _lastMeasData, which the poll thread writes each time a reading succeeds.
        /// </summary>
        private readonly object _measLock = new object();
        /// <summary>
        /// Returns a copy of the current history, so the caller can keep it or cache it while
        /// polling goes on.
        /// </summary>
        internal MeasurePoint[] ExportHistory()
        {
            return SnapshotHistory();
        }

        /// <summary>
        /// Replaces the in-memory history with the given points, then redraws. A null or empty
        /// array is ignored, so it cannot wipe a history that already exists.
        /// </summary>
        internal void ImportHistory(MeasurePoint[] pts)
        {
            if (pts == null || pts.Length == 0) return;
            lock (_historyLock)
            {
                _history.Clear();
                foreach (var p in pts)
                    _history.AddLast(p);
            }
            _UpdateGraph(DateTime.Now);
        }

        /// <summary>
        /// Copies the list into a new array while holding the lock. Callers then compute statistics
        /// or draw without blocking the poll thread's appends.
        /// </summary>
        private MeasurePoint[] SnapshotHistory()
        {
            lock (_historyLock)
            {
                var arr = new MeasurePoint[_history.Count];
                _history.CopyTo(arr, 0);
                return arr;
            }
        }

        private bool HasHistory()
        {
            lock (_historyLock) return _history.Count > 0;
        }

        /// <summary>
        /// The on-disk cache is cleared before the memory list. If the cache cannot be cleared, the
        /// method returns early and both keep their data, so a later load cannot bring back points
        /// the user saw vanish.
        /// </summary>
        private void BtnClearHistory_Click(object sender, RoutedEventArgs e)
        {
            if (!HasHistory()) return;
            var answer = MessageBox.Show(
                LocalizationService.Get("ClearHistoryQuestion"),
                LocalizationService.Get("ClearHistoryTitle"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes) return;
            if (!HistoryCacheService.Clear(HistoryCacheKey))
            {
                MessageBox.Show(LocalizationService.Get("ClearHistoryError"), LocalizationService.Get("ClearHistoryTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            lock (_historyLock) _history.Clear();
            TbStatInfo.Text = "";
            TbMin.Text = TbAvg.Text = TbMax.Text = "—";
            TbTempStatMin.Text = TbTempStatAvg.Text = TbTempStatMax.Text = "—";
            _UpdateGraph(DateTime.Now);
        }

        // ================================================================
        // ИНИЦИАЛИЗАЦИЯ
        // ================================================================
        public DevicePanel()
        {
            // Only builds the XAML tree. Initialize must run before polling or chart work, because
            // the chart builders and handlers read _cfg and _globalSettings.
            InitializeComponent();
        }

        /// <summary>
        /// Takes the device config, calibration names, global settings and a save callback; the
        /// panel then edits the config and settings objects in place. It fills the card boxes from
        /// the config, builds the chart in the current mode, then fills the port combo.
        /// </summary>
        public void Initialize(DeviceConfig cfg, Dictionary<int, string> calibrations,
                                AppSettings globalSettings, Action saveSettings)
        {
            _cfg = cfg;
            _calibrations = calibrations;
            _globalSettings = globalSettings;
            _saveSettings = saveSettings;
            _isCombined = globalSettings.CombineCharts;

            TbDeviceName.Text = cfg.Name;
            _UpdatePortInfo(_firmwareVersion);

            // Инициализируем поля карточки графика из конфига
            _suppressCardSync = true;
            CbCombine.IsChecked = globalSettings.CombineCharts;
            TbHumMin.Text = cfg.HumYMin.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            TbHumMax.Text = cfg.HumYMax.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            TbTempMin.Text = cfg.TempYMin.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            TbTempMax.Text = cfg.TempYMax.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            TbHumScaleMin.Text = cfg.HumScaleMin.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            TbHumScaleMax.Text = cfg.HumScaleMax.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            TbTempScaleMin.Text = cfg.TempScaleMin.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            TbTempScaleMax.Text = cfg.TempScaleMax.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            TbXMinCard.Text = globalSettings.NMinutes.ToString();
            TbIntervalCard.Text = globalSettings.UpdateInterval.ToString("0.0#", System.Globalization.CultureInfo.InvariantCulture);
            _suppressCardSync = false;

            _InitChart();
            _UpdateAutoSaveBtn();

            // Заполняем ComboBox — показываем с/н рядом с портом
            _PopulatePortCombo();
        }

        /// <summary>
        /// Refreshes the local label cache from App.PortLabels under that collection's lock, then
        /// lists the system ports in sorted order. Any exception leaves the combo as it was.
        /// </summary>
        private void _PopulatePortCombo()
        {
            try
            {
                // Обновляем кеш меток (после сканирования App мог добавить имена)
                lock (App.PortLabels)
                {
                    foreach (var kvp in App.PortLabels)
                        _portLabels[kvp.Key] = kvp.Value;
                }

                var rawPorts = SerialPort.GetPortNames().OrderBy(p => p).ToList();
                _RefreshPortCombo(rawPorts);
            }
            catch { }
        }

        /// <summary>
        /// Puts the placeholder first, then one entry per port, using the labelled text when a
        /// label is known. The selection handler is detached while ItemsSource and the selection
        /// are set. If the configured port is not connected, the placeholder is shown but _cfg.Port
        /// is left unchanged.
        /// </summary>
        private void _RefreshPortCombo(List<string> rawPorts)
        {
            var items = new List<string> { _portNone };
            string selected = _portNone;

            foreach (var raw in rawPorts)
            {
                // Отображаем «COM3 PRITEZO (123)» если с/н уже в кеше, иначе просто «COM3»
                string label;
                lock (_portLabels) { _portLabels.TryGetValue(raw, out label); }
                string display = label ?? raw;
                items.Add(display);
                if (raw == _cfg.Port) selected = display;
            }

            CbPort.SelectionChanged -= CbPort_SelectionChanged;
            CbPort.ItemsSource = items;
            CbPort.SelectedItem = selected;
            if (CbPort.SelectedIndex < 0) CbPort.SelectedIndex = 0;
            CbPort.SelectionChanged += CbPort_SelectionChanged;
        }

        // ================================================================
        // CHART INIT & REBUILD
        // ================================================================
        private void _InitChart()
        {
            // Colours come from the application's resources. A missing colour key falls back to
            // gray, and a missing red falls back to a fixed RGB red.
            var humColor = _OxyColor("HumColor");
            var gridColor = _OxyColor("PlotGridColor");
            var textColor = _OxyColor("Sub2Color");
            // температура всегда красная
            var tempColor = Application.Current.Resources["RedColor"] is System.Windows.Media.Color rc
                ? OxyPlot.OxyColor.FromArgb(rc.A, rc.R, rc.G, rc.B)
                : OxyPlot.OxyColor.FromRgb(239, 83, 80);

            // Combined mode uses one PlotView with two Y axes. Separate mode fills two PlotViews
            // in ChartSeparateGrid. Only the matching set of fields is built, so the other set
            // keeps whatever it held before.
            if (_isCombined)
            {
                _BuildCombinedChart(humColor, tempColor, gridColor, textColor);
                PlotView.Model = _plotModel;
                PlotView.Controller = _MakeController();
                PlotView.Visibility = Visibility.Visible;
                ChartSeparateGrid.Visibility = Visibility.Collapsed;
            }
            else
            {
                _BuildSeparateCharts(humColor, tempColor, gridColor, textColor);
                PlotViewHum.Model = _plotModelHum;
                PlotViewTemp.Model = _plotModelTemp;
                PlotViewHum.Controller = _MakeController();
                PlotViewTemp.Controller = _MakeController();
                PlotView.Visibility = Visibility.Collapsed;
                ChartSeparateGrid.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// The starting Y range is the alarm limits widened by 10 on each side; for example, limits
        /// of 30..70 give an axis of 20..80. _UpdateGraph and _RefreshChart later replace it with
        /// the user scale limits.
        /// </summary>
        private void _BuildCombinedChart(
            OxyPlot.OxyColor humColor, OxyPlot.OxyColor tempColor,
            OxyPlot.OxyColor gridColor, OxyPlot.OxyColor textColor)
        {
            _plotModel = new PlotModel
            {
                Background = OxyPlot.OxyColors.Transparent,
                PlotAreaBackground = OxyPlot.OxyColors.Transparent
            };

            _humSeries = new FastLineSeries
            {
                IsHum = true,
                Color = humColor, StrokeThickness = 2.2,
                MarkerType = MarkerType.None, MarkerSize = 3,
                MarkerFill = OxyPlot.OxyColors.White, MarkerStroke = humColor,
                YAxisKey = "Y_Hum"
            };

            _tempSeries = new FastLineSeries
            {
                IsHum = false,
                Color = tempColor, StrokeThickness = 2.2,
                MarkerType = MarkerType.None, MarkerSize = 3,
                MarkerFill = OxyPlot.OxyColors.White, MarkerStroke = tempColor,
                YAxisKey = "Y_Temp"
            };

            _plotModel.Series.Add(_humSeries);
            _plotModel.Series.Add(_tempSeries);

            _xAxis = new DateTimeAxis
            {
                Position = OxyPlot.Axes.AxisPosition.Bottom,
                StringFormat = "HH:mm",
                TitleFontSize = 11, FontSize = 11,
                TextColor = textColor, TitleColor = textColor,
                TicklineColor = gridColor,
                MajorGridlineStyle = LineStyle.Dash,
                MajorGridlineColor = gridColor,
                IsZoomEnabled = false, IsPanEnabled = false
            };

            _yAxis = new LinearAxis
            {
                Position = OxyPlot.Axes.AxisPosition.Left,
                Key = "Y_Hum",
                Title = LocalizationService.Translate("Влажность, %"),
                TitleFontSize = 11, FontSize = 11,
                TextColor = humColor, TitleColor = humColor,
                TicklineColor = gridColor,
                MajorGridlineStyle = LineStyle.Dash,
                MajorGridlineColor = gridColor,
                MajorStep = _NiceStep(_cfg.HumYMin - 10, _cfg.HumYMax + 10),
                IsZoomEnabled = false, IsPanEnabled = false,
                Minimum = _cfg.HumYMin - 10,
                Maximum = _cfg.HumYMax + 10
            };

            _yAxisRight = new LinearAxis
            {
                Position = OxyPlot.Axes.AxisPosition.Right,
                Key = "Y_Temp",
                Title = LocalizationService.Translate("Температура, °C"),
                TitleFontSize = 11, FontSize = 11,
                TextColor = tempColor, TitleColor = tempColor,
                TicklineColor = gridColor,
                MajorGridlineStyle = LineStyle.None,
                MajorStep = _NiceStep(_cfg.TempYMin - 10, _cfg.TempYMax + 10),
                IsZoomEnabled = false, IsPanEnabled = false,
                Minimum = _cfg.TempYMin - 10,
                Maximum = _cfg.TempYMax + 10
            };

            _plotModel.Axes.Add(_xAxis);
            _plotModel.Axes.Add(_yAxis);
            _plotModel.Axes.Add(_yAxisRight);
        }

        /// <summary>
        /// Two independent models, each with its own X and Y axis. Their Y axes need no keys
        /// because each model has only one.
        /// </summary>
        private void _BuildSeparateCharts(
            OxyPlot.OxyColor humColor, OxyPlot.OxyColor tempColor,
            OxyPlot.OxyColor gridColor, OxyPlot.OxyColor textColor)
        {
            // График влажности
            _plotModelHum = new PlotModel
            {
                Background = OxyPlot.OxyColors.Transparent,
                PlotAreaBackground = OxyPlot.OxyColors.Transparent
            };

            _humSeriesSep = new FastLineSeries
            {
                IsHum = true,
                Color = humColor, StrokeThickness = 2.2,
                MarkerType = MarkerType.None, MarkerSize = 3,
                MarkerFill = OxyPlot.OxyColors.White, MarkerStroke = humColor
            };

            _xAxisHum = _MakeXAxis(textColor, gridColor);
            _yAxisHum = new LinearAxis
            {
                Position = OxyPlot.Axes.AxisPosition.Left,
                Title = LocalizationService.Translate("Влажность, %"),
                TitleFontSize = 11, FontSize = 11,
                TextColor = humColor, TitleColor = humColor,
                TicklineColor = gridColor,
                MajorGridlineStyle = LineStyle.Dash, MajorGridlineColor = gridColor,
                MajorStep = _NiceStep(_cfg.HumYMin - 10, _cfg.HumYMax + 10),
                IsZoomEnabled = false, IsPanEnabled = false,
                Minimum = _cfg.HumYMin - 10, Maximum = _cfg.HumYMax + 10
            };

            _plotModelHum.Axes.Add(_xAxisHum);
            _plotModelHum.Axes.Add(_yAxisHum);
            _plotModelHum.Series.Add(_humSeriesSep);

            // График температуры
            _plotModelTemp = new PlotModel
            {
                Background = OxyPlot.OxyColors.Transparent,
                PlotAreaBackground = OxyPlot.OxyColors.Transparent
            };

            _tempSeriesSep = new FastLineSeries
            {
                IsHum = false,
                Color = tempColor, StrokeThickness = 2.2,
                MarkerType = MarkerType.None, MarkerSize = 3,
                MarkerFill = OxyPlot.OxyColors.White, MarkerStroke = tempColor
            };

            _xAxisTemp = _MakeXAxis(textColor, gridColor);
            _yAxisTemp = new LinearAxis
            {
                Position = OxyPlot.Axes.AxisPosition.Left,
                Title = LocalizationService.Translate("Температура, °C"),
                TitleFontSize = 11, FontSize = 11,
                TextColor = tempColor, TitleColor = tempColor,
                TicklineColor = gridColor,
                MajorGridlineStyle = LineStyle.Dash, MajorGridlineColor = gridColor,
                MajorStep = _NiceStep(_cfg.TempYMin - 10, _cfg.TempYMax + 10),
                IsZoomEnabled = false, IsPanEnabled = false,
                Minimum = _cfg.TempYMin - 10, Maximum = _cfg.TempYMax + 10
            };

            _plotModelTemp.Axes.Add(_xAxisTemp);
            _plotModelTemp.Axes.Add(_yAxisTemp);
            _plotModelTemp.Series.Add(_tempSeriesSep);
        }

        /// <summary>
        /// Zoom and pan are off. The X range is set from the NMinutes window each time the graph is
        /// drawn.
        /// </summary>
        private static DateTimeAxis _MakeXAxis(OxyPlot.OxyColor textColor, OxyPlot.OxyColor gridColor) =>
            new DateTimeAxis
            {
                Position = OxyPlot.Axes.AxisPosition.Bottom,
                StringFormat = "HH:mm",
                TitleFontSize = 11, FontSize = 11,
                TextColor = textColor, TitleColor = textColor,
                TicklineColor = gridColor,
                MajorGridlineStyle = LineStyle.Dash, MajorGridlineColor = gridColor,
                IsZoomEnabled = false, IsPanEnabled = false
            };

        /// <summary>
        /// Removes every default mouse and keyboard binding and binds only hover tracking. The
        /// charts cannot be zoomed, panned or clicked; moving the pointer only shows the tracker
        /// text from FastLineSeries.
        /// </summary>
        private static OxyPlot.PlotController _MakeController()
        {
            var c = new OxyPlot.PlotController();
            c.UnbindAll();
            c.BindMouseEnter(PlotCommands.HoverSnapTrack);
            return c;
        }

        /// <summary>
        /// Converts a WPF colour resource into an OxyPlot colour, or returns gray when the key is
        /// missing or is not a Color.
        /// </summary>
        private static OxyPlot.OxyColor _OxyColor(string key)
        {
            if (Application.Current.Resources[key] is System.Windows.Media.Color sc)
                return OxyPlot.OxyColor.FromArgb(sc.A, sc.R, sc.G, sc.B);
            return OxyPlot.OxyColors.Gray;
        }

                // ================================================================
        // INLINE CARD PARAMETER EDITING
        // ================================================================
        private bool _suppressCardSync  = false;

        /// <summary>
        /// Recolours whichever series and axes exist (null ones are skipped), then invalidates the
        /// models without refreshing data. The X axes take the subtitle colour, and each Y axis
        /// takes its series colour.
        /// </summary>
        internal void RefreshTheme()
        {
            var humColor = _OxyColor("HumColor");
            var gridColor = _OxyColor("PlotGridColor");
            var textColor = _OxyColor("Sub2Color");
            // температура всегда красная
            var tempColor = Application.Current.Resources["RedColor"] is System.Windows.Media.Color rc
                ? OxyPlot.OxyColor.FromArgb(rc.A, rc.R, rc.G, rc.B)
                : OxyPlot.OxyColor.FromRgb(239, 83, 80);

            // Each axis takes its own text colour: the Y axes keep their series' colours.
            void Upd(OxyPlot.Axes.Axis a, OxyPlot.OxyColor color) { if (a == null) return; a.TextColor = color; a.TitleColor = color; a.TicklineColor = gridColor; a.MajorGridlineColor = gridColor; }

            if (_humSeries != null) { _humSeries.Color = humColor; _humSeries.MarkerStroke = humColor; }
            if (_tempSeries != null) { _tempSeries.Color = tempColor; _tempSeries.MarkerStroke = tempColor; }
            if (_humSeriesSep != null) { _humSeriesSep.Color = humColor; _humSeriesSep.MarkerStroke = humColor; }
            if (_tempSeriesSep != null) { _tempSeriesSep.Color = tempColor; _tempSeriesSep.MarkerStroke = tempColor; }

            Upd(_xAxis, textColor); Upd(_yAxis, humColor); Upd(_yAxisRight, tempColor);
            Upd(_xAxisHum, textColor); Upd(_xAxisTemp, textColor);
            Upd(_yAxisHum, humColor); Upd(_yAxisTemp, tempColor);

            _plotModel?.InvalidatePlot(false);
            _plotModelHum?.InvalidatePlot(false);
            _plotModelTemp?.InvalidatePlot(false);
            RefreshPollingButtonState();
        }

        /// <summary>
        /// Re-translates the port line and the Y axis titles, which are built from translated text
        /// at creation time and would otherwise keep the old language.
        /// </summary>
        internal void RefreshLanguage()
        {
            _UpdatePortInfo(_firmwareVersion);

            string humTitle = LocalizationService.Translate("Влажность, %");
            string tempTitle = LocalizationService.Translate("Температура, °C");
            if (_yAxis != null) _yAxis.Title = humTitle;
            if (_yAxisRight != null) _yAxisRight.Title = tempTitle;
            if (_yAxisHum != null) _yAxisHum.Title = humTitle;
            if (_yAxisTemp != null) _yAxisTemp.Title = tempTitle;

            _plotModel?.InvalidatePlot(false);
            _plotModelHum?.InvalidatePlot(false);
            _plotModelTemp?.InvalidatePlot(false);
            RefreshPollingButtonState();
        }

        /// <summary>
        /// Shows nothing when no port is set. With a non-empty firmware string it uses the format
        /// that also shows the firmware.
        /// </summary>
        private void _UpdatePortInfo(string firmware = null)
        {
            if (string.IsNullOrEmpty(_cfg?.Port))
            {
                TbPortInfo.Text = "";
                return;
            }

            TbPortInfo.Text = string.IsNullOrEmpty(firmware)
                ? LocalizationService.Format("DevicePortInfoFormat", _cfg.Port, _cfg.SlaveId, _cfg.BaudRate)
                : LocalizationService.Format("DevicePortInfoFirmwareFormat", _cfg.Port, _cfg.SlaveId, _cfg.BaudRate, firmware);
        }

        /// <summary>
        /// Sets the toggle button from _running alone: ■ in red while polling, ▶ in green
        /// otherwise.
        /// </summary>
        private void RefreshPollingButtonState()
        {
            var red = (System.Windows.Media.Color)Application.Current.Resources["RedColor"];
            var green = (System.Windows.Media.Color)Application.Current.Resources["GreenColor"];
            BtnToggle.Content = _running ? "■" : "▶";
            BtnToggle.Foreground = new SolidColorBrush(_running ? red : green);
        }

        /// <summary>
        /// Reads the mode again from the global settings, so other panels sharing those settings
        /// pick up the same mode when they rebuild.
        /// </summary>
        private void _RebuildChart()
        {
            _isCombined = _globalSettings.CombineCharts;
            // Полностью пересоздаём модели, а не переключаем Visibility.
            // При переключении PlotView.Visibility=Visible (UserControl уже видим),
            // OxyPlot получает событие только "размер" PlotView (который не изменился),
            // поэтому фактический рендер не происходит и сетка пропадает.
            // New PlotModel гарантирует полный рендер при следующем RefreshPlot().
            _plotModel = null;
            _plotModelHum = null;
            _plotModelTemp = null;
            _InitChart();
            if (HasHistory()) _UpdateGraph(DateTime.Now);
        }

        /// <summary>
        /// The guard ignores the event raised when Initialize sets IsChecked. A null check state
        /// counts as combined.
        /// </summary>
        private void CbCombine_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressCardSync) return;
            _globalSettings.CombineCharts = CbCombine.IsChecked ?? true;
            _saveSettings?.Invoke();
            _RebuildChart();
        }

        /// <summary>
        /// Enter commits only the box that sent the key, then clears keyboard focus so the edit box
        /// no longer holds the caret.
        /// </summary>
        private void CardTb_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Enter) return;
            if (sender == TbHumMin) _ApplyHumMin();
            else if (sender == TbHumMax) _ApplyHumMax();
            else if (sender == TbTempMin) _ApplyTempMin();
            else if (sender == TbTempMax) _ApplyTempMax();
            else if (sender == TbHumScaleMin) _ApplyHumScaleMin();
            else if (sender == TbHumScaleMax) _ApplyHumScaleMax();
            else if (sender == TbTempScaleMin) _ApplyTempScaleMin();
            else if (sender == TbTempScaleMax) _ApplyTempScaleMax();
            else if (sender == TbXMinCard) _ApplyXMinCard();
            else if (sender == TbIntervalCard) _ApplyIntervalCard();
            System.Windows.Input.Keyboard.ClearFocus();
        }

        private void TbHumMin_LostFocus(object s, RoutedEventArgs e) => _ApplyHumMin();
        private void TbHumMax_LostFocus(object s, RoutedEventArgs e) => _ApplyHumMax();
        private void TbTempMin_LostFocus(object s, RoutedEventArgs e) => _ApplyTempMin();
        private void TbTempMax_LostFocus(object s, RoutedEventArgs e) => _ApplyTempMax();
        private void TbHumScaleMin_LostFocus(object s, RoutedEventArgs e) => _ApplyHumScaleMin();
        private void TbHumScaleMax_LostFocus(object s, RoutedEventArgs e) => _ApplyHumScaleMax();
        private void TbTempScaleMin_LostFocus(object s, RoutedEventArgs e) => _ApplyTempScaleMin();
        private void TbTempScaleMax_LostFocus(object s, RoutedEventArgs e) => _ApplyTempScaleMax();
        private void TbXMinCard_LostFocus(object s, RoutedEventArgs e) => _ApplyXMinCard();
        private void TbIntervalCard_LostFocus(object s, RoutedEventArgs e) => _ApplyIntervalCard();

        /// <summary>
        /// Every card box accepts a comma or a point as decimal separator and parses with the
        /// invariant culture. A valid value is stored, saved and redrawn; invalid text is replaced
        /// with the stored value.
        /// </summary>
        private void _ApplyHumMin()
        {
            if (double.TryParse(TbHumMin.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out double v))
            {
                _cfg.HumYMin = v;
                _saveSettings?.Invoke();
                _RefreshChart();
            }
            else TbHumMin.Text = _cfg.HumYMin.ToString("0.##",
                System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Unlike the lower limit, the upper humidity limit must also be greater than zero. An
        /// entry of 0 or -5 brings back the stored value.
        /// </summary>
        private void _ApplyHumMax()
        {
            if (double.TryParse(TbHumMax.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out double v) && v > 0)
            {
                _cfg.HumYMax = v;
                _saveSettings?.Invoke();
                _RefreshChart();
            }
            else TbHumMax.Text = _cfg.HumYMax.ToString("0.##",
                System.Globalization.CultureInfo.InvariantCulture);
        }

        private void _ApplyTempMin()
        {
            if (double.TryParse(TbTempMin.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out double v))
            {
                _cfg.TempYMin = v;
                _saveSettings?.Invoke();
                _RefreshChart();
            }
            else TbTempMin.Text = _cfg.TempYMin.ToString("0.##",
                System.Globalization.CultureInfo.InvariantCulture);
        }

        private void _ApplyTempMax()
        {
            if (double.TryParse(TbTempMax.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out double v))
            {
                _cfg.TempYMax = v;
                _saveSettings?.Invoke();
                _RefreshChart();
            }
            else TbTempMax.Text = _cfg.TempYMax.ToString("0.##",
                System.Globalization.CultureInfo.InvariantCulture);
        }

        private void _ApplyHumScaleMin()
        {
            var ic = System.Globalization.CultureInfo.InvariantCulture;
            if (double.TryParse(TbHumScaleMin.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any, ic, out double v))
            { _cfg.HumScaleMin = v; _saveSettings?.Invoke(); _RefreshChart(); }
            else TbHumScaleMin.Text = _cfg.HumScaleMin.ToString("0.##", ic);
        }

        private void _ApplyHumScaleMax()
        {
            var ic = System.Globalization.CultureInfo.InvariantCulture;
            if (double.TryParse(TbHumScaleMax.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any, ic, out double v))
            { _cfg.HumScaleMax = v; _saveSettings?.Invoke(); _RefreshChart(); }
            else TbHumScaleMax.Text = _cfg.HumScaleMax.ToString("0.##", ic);
        }

        private void _ApplyTempScaleMin()
        {
            var ic = System.Globalization.CultureInfo.InvariantCulture;
            if (double.TryParse(TbTempScaleMin.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any, ic, out double v))
            { _cfg.TempScaleMin = v; _saveSettings?.Invoke(); _RefreshChart(); }
            else TbTempScaleMin.Text = _cfg.TempScaleMin.ToString("0.##", ic);
        }

        private void _ApplyTempScaleMax()
        {
            var ic = System.Globalization.CultureInfo.InvariantCulture;
            if (double.TryParse(TbTempScaleMax.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any, ic, out double v))
            { _cfg.TempScaleMax = v; _saveSettings?.Invoke(); _RefreshChart(); }
            else TbTempScaleMax.Text = _cfg.TempScaleMax.ToString("0.##", ic);
        }

        // Кнопка масштаба: задать пределы шкалы под данные истории с запасом на ширину диапазона
        private void BtnScale_Click(object sender, RoutedEventArgs e)
        {
            // Fits the scale limits to the history, with a margin equal to the data width on each
            // side. Example: humidity 40..50 gives a margin of 10 and a scale of 30..60. A flat
            // series at 45 uses a margin of 5 and gives 40..50. NaN temperatures are skipped.
            var ic = System.Globalization.CultureInfo.InvariantCulture;
            var slice = SnapshotHistory();
            double humMin, humMax, tempMin, tempMax;
            if (slice.Length > 0)
            {
                humMin = slice.Min(p => p.Hum);
                humMax = slice.Max(p => p.Hum);
                var temps = slice.Where(p => !double.IsNaN(p.Temp)).Select(p => p.Temp).ToList();
                if (temps.Count > 0) { tempMin = temps.Min(); tempMax = temps.Max(); }
                else { tempMin = _cfg.TempScaleMin; tempMax = _cfg.TempScaleMax; }
            }
            else
            {
                humMin = _cfg.HumScaleMin; humMax = _cfg.HumScaleMax;
                tempMin = _cfg.TempScaleMin; tempMax = _cfg.TempScaleMax;
            }

            double humMargin = humMax - humMin;
            double tempMargin = tempMax - tempMin;
            if (humMargin == 0) humMargin = 5;
            if (tempMargin == 0) tempMargin = 5;

            _cfg.HumScaleMin = humMin - humMargin;
            _cfg.HumScaleMax = humMax + humMargin;

            _cfg.TempScaleMin = tempMin - tempMargin;
            _cfg.TempScaleMax = tempMax + tempMargin;

            // The guard is set around these assignments, and only CbCombine_Changed reads it.
            _suppressCardSync = true;
            TbHumScaleMin.Text = _cfg.HumScaleMin.ToString("0.##", ic);
            TbHumScaleMax.Text = _cfg.HumScaleMax.ToString("0.##", ic);
            TbTempScaleMin.Text = _cfg.TempScaleMin.ToString("0.##", ic);
            TbTempScaleMax.Text = _cfg.TempScaleMax.ToString("0.##", ic);
            _suppressCardSync = false;
            _saveSettings?.Invoke();
            _RefreshChart();
        }

        /// <summary>
        /// Accepts whole minutes parsed with the current culture and caps them at 1440 (one day).
        /// For example, 2000 becomes 1440 and is written back to the box. Zero, negative numbers or
        /// text bring back the stored value.
        /// </summary>
        private void _ApplyXMinCard()
        {
            if (int.TryParse(TbXMinCard.Text.Trim(), out int v) && v >= 1)
            {
                v = Math.Min(v, 1440);
                _globalSettings.NMinutes = v;
                TbXMinCard.Text = v.ToString();
                _saveSettings?.Invoke();
                _RefreshChart();
            }
            else TbXMinCard.Text = _globalSettings.NMinutes.ToString();
        }

        /// <summary>
        /// Only stores the value. The poll loop reads UpdateInterval on each cycle with a floor of
        /// 0.1 s, and each cycle also sleeps one second after its read, so points are never closer
        /// than about one second.
        /// </summary>
        private void _ApplyIntervalCard()
        {
            if (double.TryParse(TbIntervalCard.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out double v) && v > 0)
            {
                _globalSettings.UpdateInterval = v;
                _saveSettings?.Invoke();
            }
            else TbIntervalCard.Text = _globalSettings.UpdateInterval.ToString("0.0#",
                System.Globalization.CultureInfo.InvariantCulture);
        }

        // Вспомогательный — перерисовать граф с текущими настройками
        private void _RefreshChart()
        {
            // With history present, the full graph update runs. Otherwise only the axes are reset
            // to the current window and scale limits, so edits show even on an empty chart.
            // Exceptions are swallowed, which also covers axes that were never built.
            try
            {
                if (HasHistory()) { _UpdateGraph(DateTime.Now); return; }
                int n = _globalSettings.NMinutes;
                double x0 = DateTimeAxis.ToDouble(DateTime.Now.AddMinutes(-n));
                double x1 = DateTimeAxis.ToDouble(DateTime.Now);
                var humPts = new List<DataPoint>();
                var tempPts = new List<DataPoint>();
                var (humMin, humMax) = _CalcYBounds(humPts, _cfg.HumScaleMin, _cfg.HumScaleMax);
                var (tempMin, tempMax) = _CalcYBounds(tempPts, _cfg.TempScaleMin, _cfg.TempScaleMax);

                if (_isCombined)
                {
                    _xAxis.Minimum = x0; _xAxis.Maximum = x1;
                    _yAxis.Minimum = humMin; _yAxis.Maximum = humMax;
                    _yAxisRight.Minimum = tempMin; _yAxisRight.Maximum = tempMax;
                    _ApplyYAxisSteps();
                    _plotModel.InvalidatePlot(false);
                }
                else
                {
                    _xAxisHum.Minimum = _xAxisTemp.Minimum = x0;
                    _xAxisHum.Maximum = _xAxisTemp.Maximum = x1;
                    _yAxisHum.Minimum = humMin; _yAxisHum.Maximum = humMax;
                    _yAxisTemp.Minimum = tempMin; _yAxisTemp.Maximum = tempMax;
                    _ApplyYAxisSteps();
                    _plotModelHum.InvalidatePlot(false);
                    _plotModelTemp.InvalidatePlot(false);
                }
            }
            catch { }
        }

        // ================================================================
        // START / STOP
        // ================================================================
        private void BtnToggle_Click(object sender, RoutedEventArgs e)
        {
            // The button acts on the current state: a click while polling stops, and a click while
            // stopped starts.
            if (_running) StopPolling();
            else StartPolling();
        }

        public void StartPolling()
        {
            // Does nothing if already polling. An empty port or a failed Connect shows a message
            // and leaves the panel stopped, with no service kept.
            if (_running) return;
            if (string.IsNullOrWhiteSpace(_cfg.Port))
            {
                MessageBox.Show($"Укажите COM-порт для «{_cfg.Name}» в Настройках.",
                    "Нет порта", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _modbus = new ModbusService();
            if (!_modbus.Connect(_cfg.Port, _cfg.BaudRate, _cfg.StopBits))
            {
                MessageBox.Show($"Не удалось открыть порт {_cfg.Port}.\nПроверьте подключение и настройки.",
                    "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                _modbus.Dispose();
                _modbus = null;
                return;
            }

            _running = true;
            _wasConnected = false;
            _nullReadCount = 0;
            // _SetStatus switches the button to stop. The status text is then overwritten to show
            // no connection, until the first good reading sets it to connected in _UpdateUi.
            _SetStatus(connected: true);
            TbStatus.Text = "НЕТ СВЯЗИ";
            TbStatus.Foreground = (Brush)Application.Current.Resources["SubBrush"];
            _sessionLogged = false;
            _UpdateAutoSaveBtn();

            // Зелёная точка пульсирует (opacity 0.15 ↔ 1.0 каждые 500 мс)
            var pulse = new System.Windows.Media.Animation.DoubleAnimation(0.15, 1.0,
                new Duration(TimeSpan.FromMilliseconds(500)))
            { AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever };
            TbDot.Foreground = (Brush)Application.Current.Resources["GreenBrush"];
            TbDot.BeginAnimation(UIElement.OpacityProperty, pulse);

            // A background thread, so it cannot keep the process alive after the main window
            // closes.
            _pollThread = new Thread(_PollLoop) { IsBackground = true, Name = "Poll-" + _cfg.Name };
            _pollThread.Start();
        }

        /// <summary>
        /// Clears _running, which ends the poll loop at its next check, then disconnects at once.
        /// It does not wait for the thread; the restart path does that. The stop is logged and the
        /// UI reset only while the panel is alive, so Invalidate ends polling silently.
        /// </summary>
        public void StopPolling()
        {
            if (_alive && _running)
                EventLogger.Log(_serialNumber, "■ Остановлено");
            _running = false;
            _alarmActive = false;
            _modbus?.Disconnect();
            _modbus = null;

            // Сбрасываем UI только если панель ещё жива
            if (_alive)
            {
                Dispatcher.Invoke(() =>
                {
                    // Убираем пульсацию точки
                    TbDot.BeginAnimation(UIElement.OpacityProperty, null);
                    TbDot.Opacity = 1.0;
                    TbDot.Foreground = (Brush)Application.Current.Resources["SubBrush"];
                    AlarmBanner.Visibility = Visibility.Collapsed;
                    RootBorder.BorderThickness = new Thickness(0);
                    RootBorder.BorderBrush = Brushes.Transparent;
                    _SetStatus(false);
                    _UpdatePortInfo(null);
                    TbAutoSaveCountdown.Visibility = Visibility.Collapsed;
                    _UpdateAutoSaveBtn();
                });
            }
        }

        /// <summary>
        /// _alive is cleared first, so StopPolling skips both its log entry and the UI reset for a
        /// panel that is being discarded.
        /// </summary>
        public void Invalidate()
        {
            _alive = false;
            StopPolling();
        }

        /// <summary>
        /// Sets only the status text and the toggle button. The pulsing dot and the alarm frame are
        /// handled by StartPolling and StopPolling.
        /// </summary>
        private void _SetStatus(bool connected)
        {
            var green = (Brush)Application.Current.Resources["GreenBrush"];
            var gray = (Brush)Application.Current.Resources["SubBrush"];
            var red = (System.Windows.Media.Color)Application.Current.Resources["RedColor"];
            var ok = (System.Windows.Media.Color)Application.Current.Resources["GreenColor"];
            TbStatus.Text = connected ? "ПОДКЛЮЧЕНО" : "ОТКЛЮЧЕНО";
            TbStatus.Foreground = connected ? green : gray;
            // ▶ / ■
            BtnToggle.Content = connected ? "■" : "▶";
            BtnToggle.Foreground = new SolidColorBrush(connected ? red : ok);
        }

        /// <summary>
        /// Runs on the UI thread after a failed read. It blanks the readings and clears an active
        /// alarm frame without logging it, so the alarm is logged again as new once data returns
        /// out of range.
        /// </summary>
        private void _OnNoData()
        {
            if (!_alive) return;
            var gray = (Brush)Application.Current.Resources["SubBrush"];
            TbStatus.Text = "НЕТ СВЯЗИ";
            TbStatus.Foreground = gray;
            TbHumidity.Text = "—  %";
            TbTemperature.Text = "—  °C";
            if (_alarmActive)
            {
                _alarmActive = false;
                AlarmBanner.Visibility = Visibility.Collapsed;
                RootBorder.BorderThickness = new Thickness(0);
                RootBorder.BorderBrush = Brushes.Transparent;
            }
        }

        // ================================================================
        // POLL LOOP
        // ================================================================
        private void _PollLoop()
        {
            // Runs on the poll thread. Version detection, the serial number and the calibration
            // list are read once before the loop, and UI updates go through _UiInvoke.
            byte sid = (byte)_cfg.SlaveId;
            _modbus?.DetectVersion(sid);
            string fw = _modbus?.FirmwareVersionString ?? "";
            _firmwareVersion = fw;
            _UiInvoke(() => _UpdatePortInfo(fw));
            _ReadSerial(sid);
            _ReadCalibList(sid);

            DateTime prevHistoryTime = DateTime.MinValue;
            string autoSavePath = null;

            // A stop and a quick restart (or a restart whose 3 s join timed out) leave this thread
            // behind a new one: it ends once _pollThread names another thread, so only one polls.
            while (_running && _pollThread == Thread.CurrentThread)
            {
                // Панель уничтожена — только ждём остановки опроса
                if (!_alive) { Thread.Sleep(1000); continue; }

                var now = DateTime.Now;
                var data = _modbus?.ReadAllMeasurements(sid);

                // A cycle counts as good only when humidity and temperature are both present. A
                // partial reading is treated like no data.
                if (data != null && data.Value.Humidity != null && data.Value.Temperature != null)
                {
                        // Серийный номер мог прочитаться при DetectVersion до ответа прибора —
                        // повторяем чтение на первом успешном измерении, если ещё нет.
                        if (string.IsNullOrEmpty(_serialNumber) && !_sessionLogged)
                            _ReadSerial(sid);

                        // Обнуляем счётчик пустых ответов
                        _nullReadCount = 0;

                        // Лог-событие: устройство вышло на связь после потери
                        if (!_wasConnected)
                        {
                            _wasConnected = true;
                            EventLogger.Log(_serialNumber, "✅ Связь установлена");
                        }

                        // Сохраняем последние данные измерения.
                        lock (_measLock) { _lastMeasData = data.Value; }

                        // Проверяем активную таблицу прибора каждые ~10 с
                        // для добавления лога при её смене
                        _calibCheckCounter++;
                        if (_calibCheckCounter >= 10)
                        { _calibCheckCounter = 0; _CheckActiveCalib(sid); }

                        // Решаем — добавлять ли точку в историю по интервалу
                        bool addToHistory = (now - prevHistoryTime).TotalSeconds
                                            >= Math.Max(0.1, _globalSettings.UpdateInterval);

                        if (addToHistory)
                        {
                            prevHistoryTime = now;
                            var pt = new MeasurePoint
                            {
                                Time = now,
                                Hum  = data.Value.Humidity.Value,
                                Temp = data.Value.Temperature ?? double.NaN
                            };
                            // The point is appended and the front trimmed in one locked step, so
                            // readers never see a list longer than the window plus the new point.
                            lock (_historyLock)
                            {
                                _history.AddLast(pt);
                                DateTime cut = now.AddMinutes(-_globalSettings.NMinutes);
                                while (_history.Count > 0 && _history.First.Value.Time < cut)
                                    _history.RemoveFirst();
                            }
                            HistoryCacheService.Append(HistoryCacheKey, pt);
                        }

                        // Авто-запись CSV — пишем при каждом опросе (не ждём addToHistory),
                        // если включена и задана папка
                        string path = _cfg.AutoSavePath;
                        if (_cfg.AutoSaveEnabled && !string.IsNullOrWhiteSpace(path))
                        {
                            // A new path restarts the timer so the first row goes to the new file
                            // at once. A date rollover inside _WriteAutoSaveCsv also changes
                            // _cfg.AutoSavePath, so the next cycle sees a new path and writes a
                            // row straight away.
                            if (path != autoSavePath) { autoSavePath = path; _lastAutoSave = DateTime.MinValue; }
                            int interval = Math.Max(1, _cfg.AutoSaveIntervalSeconds);
                            if ((now - _lastAutoSave).TotalSeconds >= interval)
                            {
                                _lastAutoSave = now;
                                _WriteAutoSaveCsv(data.Value, now);
                            }

                            // Обратный отсчёт до следующей записи
                            int secLeft = Math.Max(0, interval - (int)(now - _lastAutoSave).TotalSeconds);
                            _UiInvoke(() =>
                            {
                                TbAutoSaveCountdown.Text = $"⏱ {secLeft}с";
                                TbAutoSaveCountdown.Visibility = Visibility.Visible;
                            });
                        }
                        else
                        {
                            _UiInvoke(() => TbAutoSaveCountdown.Visibility = Visibility.Collapsed);
                        }

                        // Statistics and the graph are refreshed only on cycles that added a
                        // history point. Readings and alarms update on every good cycle.
                        _UiInvoke(() => _UpdateUi(data.Value, now, addToHistory));
                }
                else
                {
                    // Нет данных
                    if (_wasConnected)
                    {
                        _wasConnected = false;
                        EventLogger.Log(_serialNumber, "⚠ Потеря связи");
                    }

                    // Consecutive failed cycles. Reconnect needs at least 3 of them, or
                    // AutoReconnectDelaySec when that is larger; with a delay of 10 it starts
                    // after 10 failures in a row. Each failed cycle takes at least the one-second
                    // sleep plus the read time.
                    _nullReadCount++;
                    if (_globalSettings.AutoReconnect &&
                        _nullReadCount >= Math.Max(3, _globalSettings.AutoReconnectDelaySec) &&
                        _running)
                    {
                        _nullReadCount = 0;
                        _UiInvoke(() => { if (_alive) TbStatus.Text = "Переподключение..."; });
                        // The service is copied to a local so a StopPolling that nulls the field
                        // cannot cause a null call mid-reconnect. The same instance is closed and
                        // reopened.
                        var m = _modbus;
                        if (m != null && _running)
                        {
                            try
                            {
                                m.Disconnect();
                                Thread.Sleep(1500);
                                // _running is checked again because StopPolling may have run
                                // during the pause. The reconnect reads _cfg.Port afresh, so a
                                // port chosen in the header while polling is used here. Connect
                                // resets the register map to V2, so the version is detected again.
                                if (_running && m.Connect(_cfg.Port, _cfg.BaudRate, _cfg.StopBits)) m.DetectVersion(sid);
                            }
                            catch { }
                        }
                    }
                    _UiInvoke(_OnNoData);
                }

                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Blocks on the device read and then on the UI update. An empty result clears the header.
        /// A non-empty one also relabels the configured port and rebuilds the port list.
        /// </summary>
        private void _ReadSerial(byte sid)
        {
            _serialNumber = _modbus?.ReadSerial(sid)?.ToString() ?? "";
            _UiInvoke(() =>
            {
                TbSerialHeader.Text = _serialNumber.Length > 0 ? "С/Н: " + _serialNumber : "";
                // Дополняем метку порта с/н — видно при выборе порта и после переименования
                if (!string.IsNullOrWhiteSpace(_serialNumber) && !string.IsNullOrWhiteSpace(_cfg.Port))
                {
                    lock (_portLabels) { _portLabels[_cfg.Port] = _cfg.Port + " PRITEZO (" + _serialNumber + ")"; }
                    _RefreshPortCombo(SerialPort.GetPortNames().OrderBy(p => p).ToList());
                }
            });
            // The session is started at most once per polling session, and only after a non-empty
            // serial number, so log entries are tied to the device.
            if (!string.IsNullOrWhiteSpace(_serialNumber) && !_sessionLogged)
            {
                _sessionLogged = true;
                EventLogger.StartSession(_serialNumber, _cfg.Name, _cfg.Port, _cfg.BaudRate);
            }
        }

        /// <summary>
        /// Builds the table registry used by the combo and by calibration tracking. If the count
        /// cannot be read, the existing list and registry are kept. A count of 0 shows one
        /// placeholder item.
        /// </summary>
        private void _ReadCalibList(byte sid)
        {
            int? cnt = _modbus?.ReadCalibCount(sid);
            if (cnt == null) return;
            int count = cnt.Value;
            _UiInvoke(() => TbCalibCount.Text = count.ToString());

            if (count == 0)
            {
                _UiInvoke(() => CbCalib.ItemsSource = new[] { "— нет таблиц —" });
                return;
            }

            var entries = new List<CalibEntry>();
            // The registry is cleared before the table kinds are read. If that read returns null,
            // the method returns with an empty registry and the combo unchanged.
            _calibEntries.Clear();

            // V1: get_kind регистры не существуют — используем _1/_2 слова
            if (_modbus?.Version == DeviceVersion.V1)
            {
                for (int i = 0; i < count; i++)
                {
                    int tableNum = i + 1;
                    var entry = new CalibEntry
                    {
                        TableNumber = tableNum,
                        Ks          = 0,
                        Description = $"Таблица {tableNum}"
                    };
                    entries.Add(entry);
                    // Entries are keyed by display name, so two tables with the same display name
                    // leave only the later one in the registry.
                    _calibEntries[entry.DisplayName] = entry;
                }
            }
            else
            {
                // V2: читаем get_kind для каждой таблицы
                var ksList = _modbus?.ReadCalibList(sid, count);
                if (ksList == null) return;
                for (int i = 0; i < ksList.Length; i++)
                {
                    int ks = ksList[i];
                    int tableNum = i + 1;
                    var entry = new CalibEntry
                    {
                        TableNumber = tableNum,
                        Ks          = ks,
                        Description = CalibrationService.GetDescription(_calibrations, ks, tableNum)
                    };
                    entries.Add(entry);
                    _calibEntries[entry.DisplayName] = entry;
                }
            }

            var names = entries.Select(e => e.DisplayName).ToList();

            // Также читаем текущую активную таблицу прибора, чтобы авто-запись
            // могла корректно писать BH/B.dat при подключении к «готовому» прибору.
            int? active = _modbus?.ReadActiveCalib(sid);
            if (active != null)
            {
                // The active entry changes only when the device reports a table number that is in
                // the list. Otherwise the previous value is kept.
                var activeEntry = entries.FirstOrDefault(e => e.TableNumber == active.Value);
                if (activeEntry != null) _activeCalibEntry = activeEntry;
            }

            _UiInvoke(() =>
            {
                CbCalib.ItemsSource = names;
                // The selection is cleared first, then set to the active table if there is one, so
                // the combo never shows a table from an earlier list.
                CbCalib.SelectedIndex = -1;
                if (active == null) return;
                var ae = entries.FirstOrDefault(e => e.TableNumber == active.Value);
                if (ae == null) return;
                CbCalib.SelectedItem = ae.DisplayName;
                TbCalibBadge.Text = $"№ {active.Value}";
            });
        }

        // ================================================================
        // UI UPDATE
        // ================================================================
        private void _UpdateUi(MeasurementData d, DateTime now, bool updateGraph)
        {
            // Runs on the UI thread. It returns at once for a discarded panel, and any exception
            // in the update is swallowed so one bad frame does not stop later ones.
            if (!_alive) return;
            try
            {
                // Статус — всегда, иначе при смене stopBits после переподключения «нет связи» до следующего addToHistory
                TbStatus.Text = "ПОДКЛЮЧЕНО";
                TbStatus.Foreground = (Brush)Application.Current.Resources["GreenBrush"];

                TbHumidity.Text = d.Humidity != null ? $"{d.Humidity.Value:F2}  %" : "—  %";
                TbTemperature.Text = d.Temperature != null ? $"{d.Temperature.Value:F1}  °C" : "—  °C";
                TbLastTime.Text = now.ToString("HH:mm:ss");
                TbRefractiveK.Text = d.RefractiveIndex != null ? $"{d.RefractiveIndex.Value:F5}" : "—";
                TbAvgFreq.Text = d.AverageFrequency != null ? $"{d.AverageFrequency.Value:F3}" : "—";
                TbCalibFreq.Text = d.CalibFrequency != null ? $"{d.CalibFrequency.Value:F3}" : "—";

                // Alarms are checked only when humidity is present. A missing temperature is
                // passed as null and skips the temperature checks.
                if (d.Humidity != null) _CheckAlarms(d.Humidity.Value, d.Temperature);

                // When no history point was added this cycle, an empty array skips the statistics
                // and the redraw.
                MeasurePoint[] slice = updateGraph ? SnapshotHistory() : new MeasurePoint[0];
                if (slice.Length > 0)
                {
                    // Мин/Средн/Макс — единый цикл за O(n)
                    double humMin = double.MaxValue, humMax = double.MinValue, humSum = 0;
                    double tempMin = double.MaxValue, tempMax = double.MinValue, tempSum = 0;
                    MeasurePoint minPt = default, maxPt = default, minTemp = default, maxTemp = default;
                    int humCnt = 0, tempCnt = 0;
                    // One pass finds min, max and sum for humidity and for non-NaN temperature,
                    // and keeps the points at the extremes so their times go in the tooltips. With
                    // humidity 40, 50, 45 the average is 45.0 and the minimum time is that of the
                    // 40 point.
                    foreach (var p in slice)
                    {
                        humCnt++;
                        humSum += p.Hum;
                        if (p.Hum < humMin) { humMin = p.Hum; minPt = p; }
                        if (p.Hum > humMax) { humMax = p.Hum; maxPt = p; }
                        if (!double.IsNaN(p.Temp))
                        {
                            tempCnt++;
                            tempSum += p.Temp;
                            if (p.Temp < tempMin) { tempMin = p.Temp; minTemp = p; }
                            if (p.Temp > tempMax) { tempMax = p.Temp; maxTemp = p; }
                        }
                    }

                    if (humCnt > 0)
                    {
                        double humAvg = humSum / humCnt;
                        TbMin.Text = $"{humMin:F1}%";
                        TbAvg.Text = $"{humAvg:F1}%";
                        TbMax.Text = $"{humMax:F1}%";
                        TbMin.ToolTip = $"Минимум: {humMin:F2}%\n🕐 {minPt.Time:HH:mm:ss}";
                        TbAvg.ToolTip = $"Среднее за {humCnt} точек: {humAvg:F2}%";
                        TbMax.ToolTip = $"Максимум: {humMax:F2}%\n🕐 {maxPt.Time:HH:mm:ss}";
                        TbHumidity.ToolTip =
                            $"Влажность W\nМин: {humMin:F1}%   Ср: {humAvg:F1}%   Макс: {humMax:F1}%\n" +
                            $"Порог: {_cfg.HumYMin:F1}% .. {_cfg.HumYMax:F1}%";
                    }
                    if (tempCnt > 0)
                    {
                        double tempAvg = tempSum / tempCnt;
                        TbTempStatMin.Text = $"{tempMin:F1}°C";
                        TbTempStatAvg.Text = $"{tempAvg:F1}°C";
                        TbTempStatMax.Text = $"{tempMax:F1}°C";
                        TbTempStatMin.ToolTip = $"Минимум: {tempMin:F2}°C\n🕐 {minTemp.Time:HH:mm:ss}";
                        TbTempStatAvg.ToolTip = $"Среднее за {tempCnt} точек: {tempAvg:F2}°C";
                        TbTempStatMax.ToolTip = $"Максимум: {tempMax:F2}°C\n🕐 {maxTemp.Time:HH:mm:ss}";
                        TbTemperature.ToolTip =
                            $"Температура t\nМин: {tempMin:F1}°C   Ср: {tempAvg:F1}°C   Макс: {tempMax:F1}°C\n" +
                            $"Порог: {_cfg.TempYMin:F1}°C .. {_cfg.TempYMax:F1}°C";
                    }

                    // The point count shown is the humidity count, which is the full history
                    // length.
                    TbStatInfo.Text = $"[{humCnt} точек]";

                    _UpdateGraph(now);
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds one line per breached alarm limit. The alarm limits are the HumY and TempY
        /// values, which differ from the scale limits used for the axes. Example: humidity 85.00
        /// with a maximum of 80 gives the "exceeded maximum" line.
        /// </summary>
        private void _CheckAlarms(double hum, double? temp)
        {
            var sb = new System.Text.StringBuilder();
            if (hum < _cfg.HumYMin)
                sb.AppendLine($"⚠  Влажность {hum:F2}% ниже минимума ({_cfg.HumYMin:F2}%)");
            if (hum > _cfg.HumYMax)
                sb.AppendLine($"⚠  Влажность {hum:F2}% превысила максимум ({_cfg.HumYMax:F2}%)");
            if (temp != null && temp.Value < _cfg.TempYMin)
                sb.AppendLine($"⚠  Температура {temp.Value:F2}°C ниже минимума ({_cfg.TempYMin:F2}°C)");
            if (temp != null && temp.Value > _cfg.TempYMax)
                sb.AppendLine($"⚠  Температура {temp.Value:F2}°C превысила максимум ({_cfg.TempYMax:F2}°C)");

            if (sb.Length > 0)
            {
                string msg = sb.ToString().TrimEnd();
                TbAlarmMsg.Text = msg;
                // The frame and the log entry appear only on entry into alarm. The banner stays
                // hidden in view mode 1.
                if (!_alarmActive)
                {
                    _alarmActive = true;
                    _lastAlarmMsg = msg;
                    var redC = (System.Windows.Media.Color)Application.Current.Resources["RedColor"];
                    AlarmBanner.Background = new SolidColorBrush(redC);
                    AlarmBanner.Visibility = _viewMode != 1 ? Visibility.Visible : Visibility.Collapsed;
                    RootBorder.BorderThickness = new Thickness(3);
                    RootBorder.BorderBrush = new SolidColorBrush(redC);
                    EventLogger.Log(_serialNumber,
                        "🚨 ТРЕВОГА: " + msg.Replace("\r\n", " | ").Replace("\n", " | "));
                }
                else if (msg != _lastAlarmMsg)
                {
                    _lastAlarmMsg = msg;
                    EventLogger.Log(_serialNumber,
                        "🚨 ТРЕВОГА обновлена: " + msg.Replace("\r\n", " | ").Replace("\n", " | "));
                }
            }
            else if (_alarmActive)
            {
                _alarmActive = false;
                _lastAlarmMsg = "";
                AlarmBanner.Visibility = Visibility.Collapsed;
                RootBorder.BorderThickness = new Thickness(0);
                RootBorder.BorderBrush = Brushes.Transparent;
                EventLogger.Log(_serialNumber, "✅ Тревога снята");
            }
        }

        /// <summary>
        /// Refills the shared buffer from a fresh snapshot, loads the points into the active pair
        /// of series, and sets the axes to the last NMinutes ending at now and to the user scale
        /// limits.
        /// </summary>
        private void _UpdateGraph(DateTime now)
        {
            int n = _globalSettings.NMinutes;
            double x0 = DateTimeAxis.ToDouble(now.AddMinutes(-n));
            double x1 = DateTimeAxis.ToDouble(now);

            MeasurePoint[] hist = SnapshotHistory();
            int histLen = hist.Length;

            // Переиспользуем буфер снимка
            if (_histSnapshot.Length < histLen) _histSnapshot = new MeasurePoint[histLen + 128];
            int snapshotCount = 0;
            foreach (var p in hist) _histSnapshot[snapshotCount++] = p;

            // DownSample: если точек > 600 — прореживаем до ~600
            bool useDownSample = snapshotCount > 600;

            // MarkerType None если точек > 100
            bool showMarker = snapshotCount <= 100;

            // --- комбинированный режим или раздельный ---
            FastLineSeries humS = _isCombined ? _humSeries : _humSeriesSep;
            FastLineSeries tempS = _isCombined ? _tempSeries : _tempSeriesSep;

            // FastLineSeries хранит снимок истории для подсказки трекера.
            // DownSample: берём ~600 равномерно распределённых точек вместо всех.
            humS.SetHistory(_histSnapshot, snapshotCount);
            // Both series get the full snapshot, so the tracker can report points that
            // downsampling left out of the drawn line. The tracker Index is a position in this
            // snapshot, not in Points.
            tempS.SetHistory(_histSnapshot, snapshotCount);
            // MarkerFill/MarkerStroke/MarkerSize уже заданы при инициализации серии и не меняются.
            humS.MarkerType = showMarker ? MarkerType.Circle : MarkerType.None;
            tempS.MarkerType = showMarker ? MarkerType.Circle : MarkerType.None;

            humS.Points.Clear();
            tempS.Points.Clear();

            if (!useDownSample)
            {
                for (int i = 0; i < snapshotCount; i++)
                {
                    var pt = _histSnapshot[i];
                    double tx = DateTimeAxis.ToDouble(pt.Time);
                    humS.Points.Add(new DataPoint(tx, pt.Hum));
                    // Temperature points that are NaN are left out, so the temperature line runs
                    // straight across those gaps, while humidity keeps every point.
                    if (!double.IsNaN(pt.Temp)) tempS.Points.Add(new DataPoint(tx, pt.Temp));
                }
            }
            else
            {
                const int target = 600;
                // Picks 600 evenly spaced indices that include the first and the last point.
                // Example: 1200 points give a step of 1199/599 ≈ 2.0017, so i=0 reads index 0 and
                // i=599 reads index 1199.
                double step = (snapshotCount - 1) / (double)(target - 1);
                for (int i = 0; i < target; i++)
                {
                    int srcIdx = (int)Math.Min(Math.Round(i * step), snapshotCount - 1);
                    var pt = _histSnapshot[srcIdx];
                    double tx = DateTimeAxis.ToDouble(pt.Time);
                    humS.Points.Add(new DataPoint(tx, pt.Hum));
                    if (!double.IsNaN(pt.Temp)) tempS.Points.Add(new DataPoint(tx, pt.Temp));
                }
            }

            // Fixed-масштаб: берём мин/макс из конфига (пользователь задаёт вручную)
            if (_isCombined)
            {
                _xAxis.Minimum = x0; _xAxis.Maximum = x1;
                _yAxis.Minimum = _cfg.HumScaleMin; _yAxis.Maximum = _cfg.HumScaleMax;
                _yAxisRight.Minimum = _cfg.TempScaleMin; _yAxisRight.Maximum = _cfg.TempScaleMax;
                _ApplyYAxisSteps();
                _plotModel.InvalidatePlot(false);
            }
            else
            {
                _xAxisHum.Minimum = _xAxisTemp.Minimum = x0;
                _xAxisHum.Maximum = _xAxisTemp.Maximum = x1;
                _yAxisHum.Minimum = _cfg.HumScaleMin; _yAxisHum.Maximum = _cfg.HumScaleMax;
                _yAxisTemp.Minimum = _cfg.TempScaleMin; _yAxisTemp.Maximum = _cfg.TempScaleMax;
                _ApplyYAxisSteps();
                _plotModelHum.InvalidatePlot(false);
                _plotModelTemp.InvalidatePlot(false);
            }
        }

        // Y-пределы берутся из пределов шкалы, заданных пользователем; метод только возвращает их.
        private (double, double) _CalcYBounds(List<DataPoint> pts,
            double scaleMin, double scaleMax)
        {
            // The points list is ignored. Both callers therefore get the same scale limits whether
            // or not any points exist.
            return (scaleMin, scaleMax);
        }

        /// <summary>
        /// Axes that were never built are skipped, so it works in either chart mode.
        /// </summary>
        private void _ApplyYAxisSteps()
        {
            _SetAxisStep(_yAxis);
            _SetAxisStep(_yAxisRight);
            _SetAxisStep(_yAxisHum);
            _SetAxisStep(_yAxisTemp);
        }

        /// <summary>
        /// The major step follows the current limits, with five minor intervals per major one. For
        /// example, a range of 0..100 gives major 20 and minor 4.
        /// </summary>
        private static void _SetAxisStep(LinearAxis axis)
        {
            if (axis == null) return;
            axis.MajorStep = _NiceStep(axis.Minimum, axis.Maximum);
            axis.MinorStep = axis.MajorStep / 5;
        }

        // Подбирает "красивый" шаг для MajorStep (1, 2, 2.5, 5 × 10^n)
        // ~8 делений на диапазон в ориентире. Принцип — простой порог ("1 → 2 → 2.5 → 5").
        private static double _NiceStep(double minimum, double maximum)
        {
            // A zero, NaN or infinite range gives a step of 1, which avoids a log of zero or of
            // NaN below.
            double range = Math.Abs(maximum - minimum);
            if (double.IsNaN(range) || double.IsInfinity(range) || range <= 0) return 1;

            // Aims for about eight intervals. Example: range 120 gives rough 15, pow10 10 and nice
            // 1.5, so the step is 2 × 10 = 20. Range 7 gives rough 0.875, pow10 0.1 and nice 8.75,
            // so the step is 10 × 0.1 = 1.
            double rough = range / 8.0;
            double pow10 = Math.Pow(10, Math.Floor(Math.Log10(rough)));
            double nice = rough / pow10;

            return (nice <= 1 ? 1 : nice <= 2 ? 2 : nice <= 2.5 ? 2.5 : nice <= 5 ? 5 : 10) * pow10;
        }

        // ================================================================
        // AUTO-SAVE
        // ================================================================
        private void BtnAutoSave_Click(object sender, RoutedEventArgs e)
        {
            // The button asks for the serial number first, since the dialog receives it along with
            // the device name.
            OpenAutoSaveDialog(Window.GetWindow(this), "✔  ОК", true);
        }

        /// <param name="okButtonText">Текст кнопки подтверждения в окне авто-записи.</param>
        /// <param name="requireSerial">Не открывать окно, пока серийный номер прибора не получен.</param>
        public bool OpenAutoSaveDialog(Window owner, string okButtonText = "✔  ОК", bool requireSerial = false)
        {
            // Returns true only when the dialog is confirmed. Then the path, interval and enabled
            // flag are copied into the device config, saved, and the button refreshed.
            if (requireSerial && string.IsNullOrWhiteSpace(_serialNumber))
            {
                MessageBox.Show("Серийный номер прибора ещё не получен.\nПодключите влагомер и дождитесь появления «С/Н: ...» в заголовке, затем откройте авто-запись.",
                    "Авто-запись", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            var dlg = new AutoSaveDialog(
                _cfg.AutoSavePath, _cfg.AutoSaveIntervalSeconds,
                _cfg.AutoSaveEnabled,
                _cfg.Name, _serialNumber, okButtonText)
            { Owner = owner };

            if (dlg.ShowDialog() != true) return false;

            _cfg.AutoSavePath = dlg.ResultFilePath;
            _cfg.AutoSaveIntervalSeconds = dlg.ResultIntervalSeconds;
            _cfg.AutoSaveEnabled = dlg.ResultEnabled;
            _saveSettings?.Invoke();
            _UpdateAutoSaveBtn();
            return true;
        }

        /// <summary>
        /// Runs on the poll thread. It appends one semicolon-separated row, with numbers formatted
        /// in the Russian culture so decimals use commas. A header block is written first for a new
        /// file or after the active table changes.
        /// </summary>
        private void _WriteAutoSaveCsv(MeasurementData d, DateTime now)
        {
            string path = _cfg.AutoSavePath;
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                // Ротация: обновляем дату в имени файла до текущего дня (пишет в _cfg, если изменилось)
                string effectivePath = _GetDateAdjustedPath(path, now);
                // A rotated name replaces the stored path and is saved, so later cycles and the
                // dialog use the new file. Clearing the last table makes the new file's header the
                // reference for later changes.
                if (effectivePath != path)
                {
                    _cfg.AutoSavePath = effectivePath;
                    path = effectivePath;
                    _autoSaveLastCalib = null;
                    _saveSettings?.Invoke();
                }

                bool isFirst = !File.Exists(path);

                if (isFirst)
                {
                    // Создаём папку, если её нет — иначе StreamWriter выбросит DirectoryNotFoundException
                    // и запись молча пропадёт в catch.
                    string dir = Path.GetDirectoryName(path) ?? "";
                    if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                    {
                        // If the folder cannot be created, auto-save is disabled on the UI thread.
                        // Because _UiInvoke waits, polling pauses until the message box is closed.
                        try { Directory.CreateDirectory(dir); }
                        catch (Exception ex)
                        {
                            _UiInvoke(() =>
                            {
                                MessageBox.Show(
                                    $"Не удалось создать папку авто-записи:\n{dir}\n\n{ex.Message}\n\nАвто-запись отключена.",
                                    "Авто-запись", MessageBoxButton.OK, MessageBoxImage.Warning);
                                _cfg.AutoSaveEnabled = false;
                                _saveSettings?.Invoke();
                                _UpdateAutoSaveBtn();
                            });
                            return;
                        }
                    }
                }
                // Active calib from register (not the displayed combo item).
                var activeCalib = _activeCalibEntry;
                // Calib changed = current file isn't "first write" but last calib differs
                bool calibChanged = !isFirst && (
                    (_autoSaveLastCalib == null && activeCalib != null) ||
                    (_autoSaveLastCalib != null && activeCalib != null &&
                     _autoSaveLastCalib.TableNumber != activeCalib.TableNumber));

                var ic = new System.Globalization.CultureInfo("ru-RU");
                using (var sw = new StreamWriter(path, append: true, encoding: System.Text.Encoding.UTF8))
                {
                    if (isFirst || calibChanged)
                    {
                        if (calibChanged) sw.WriteLine(""); // разделитель после предыдущей секции
                        sw.WriteLine($"Влагомер: {_cfg.Name}");
                        sw.WriteLine($"Серийный номер: {_serialNumber}");
                        string calibInfo = activeCalib != null
                            ? $"[{activeCalib.TableNumber}]-{activeCalib.Description}-{activeCalib.Ks}"
                            : "—";
                        sw.WriteLine($"Калибровка: {calibInfo}");
                        sw.WriteLine("");
                        sw.WriteLine("Дата;Время;W (%);T (°C);K;Fрез. (МГц)");
                        // Records which table the current section's header names. Later rows
                        // compare against this to find a change.
                        _autoSaveLastCalib = activeCalib;
                    }

                    // Missing values become empty fields, so every row keeps six columns in header
                    // order. Calibration frequency is not written.
                    sw.WriteLine(string.Join(";",
                        now.ToString("dd.MM.yyyy"),
                        now.ToString("HH:mm:ss"),
                        d.Humidity?.ToString("F2", ic)       ?? "",
                        d.Temperature?.ToString("F1", ic)    ?? "",
                        d.RefractiveIndex?.ToString("F5", ic) ?? "",
                        d.AverageFrequency?.ToString("F3", ic) ?? ""
                    ));
                }
            }
            catch (Exception ex)
            {
                // A file that cannot be written (locked by another program, no rights) turns
                // auto-save off as a folder that cannot be created does, so rows are not lost
                // unnoticed on every poll.
                _UiInvoke(() =>
                {
                    MessageBox.Show(
                        $"Не удалось записать файл авто-записи:\n{path}\n\n{ex.Message}\n\nАвто-запись отключена.",
                        "Авто-запись", MessageBoxButton.OK, MessageBoxImage.Warning);
                    _cfg.AutoSaveEnabled = false;
                    _saveSettings?.Invoke();
                    _UpdateAutoSaveBtn();
                });
            }
        }

        /// <summary>
        /// If the file name starts with a yyyy-MM-dd date, that part is replaced with the given
        /// day, the rest of the name is kept, and the extension becomes .csv. For example,
        /// "&lt;yyyy-MM-dd&gt;_line1.txt" becomes today's date followed by "_line1.csv". Any other
        /// name, or an exception, returns the path unchanged.
        /// </summary>
        private static string _GetDateAdjustedPath(string currentPath, DateTime date)
        {
            try
            {
                string dir = Path.GetDirectoryName(currentPath) ?? "";
                string name = Path.GetFileNameWithoutExtension(currentPath);
                if (name.Length >= 10 && DateTime.TryParseExact(
                        name.Substring(0, 10), "yyyy-MM-dd",
                        System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _))
                {
                    string suffix = name.Substring(10);
                    string newName = date.ToString("yyyy-MM-dd") + suffix;
                    return Path.Combine(dir, newName + ".csv");
                }
            }
            catch { }
            return currentPath;
        }

        /// <summary>
        /// Shows four states: active (path set, enabled, polling) in green, waiting (enabled but
        /// not polling) in yellow, off with a path, and not set up. The last two share the same
        /// colour and label.
        /// </summary>
        private void _UpdateAutoSaveBtn()
        {
            // Активна: задан путь, запись включена и идёт опрос
            bool hasPath = !string.IsNullOrWhiteSpace(_cfg?.AutoSavePath);
            bool isEnabled = hasPath && (_cfg?.AutoSaveEnabled == true);
            bool isActive = isEnabled && _running;

            Brush brush;
            string label, tooltip;

            if (isActive)
            {
                brush = (Brush)Application.Current.Resources["GreenBrush"];
                tooltip = $"Авто-запись: АКТИВНА\n{_cfg.AutoSavePath}\nИнтервал: {_cfg.AutoSaveIntervalSeconds} сек\n\nНажмите для изменения";
                label = "Авто-запись вкл";
            }
            else if (isEnabled)
            {
                brush = (Brush)Application.Current.Resources["YellowBrush"];
                tooltip = $"Авто-запись: ожидание подключения\n{_cfg.AutoSavePath}\nИнтервал: {_cfg.AutoSaveIntervalSeconds} сек\n\nНажмите для изменения";
                label = "Авто-запись ожидание";
            }
            else if (hasPath)
            {
                brush = (Brush)Application.Current.Resources["SubBrush"];
                tooltip = $"Авто-запись: выключена\n{_cfg.AutoSavePath}\n\nНажмите для включения";
                label = "Авто-запись выкл";
            }
            else
            {
                brush = (Brush)Application.Current.Resources["SubBrush"];
                tooltip = "Авто-запись: не настроена\nНажмите для настройки";
                label = "Авто-запись выкл";
            }

            BtnAutoSave.ToolTip = tooltip;
            // Яркий индикатор: точка + текст окрашены в цвет состояния
            TbAutoSaveDot.Foreground = brush;
            TbAutoSaveLabel.Text = label;
            TbAutoSaveLabel.Foreground = brush;
        }

        // ================================================================
        // CALIB
        // ================================================================
        private void CbCalib_SelectionChanged(object sender, SelectionChangedEventArgs e) { }

        /// <summary>
        /// The table number comes from the registry under the selected display name. The write runs
        /// on a background thread so the UI does not block on the serial exchange.
        /// </summary>
        private void BtnApplyCalib_Click(object sender, RoutedEventArgs e)
        {
            if (!_running)
            {
                MessageBox.Show("Сначала подключитесь к прибору.", "Нет связи",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string displayKey = CbCalib.SelectedItem as string;
            if (displayKey == null || !_calibEntries.TryGetValue(displayKey, out CalibEntry ce))
            {
                MessageBox.Show("Выберите калибровку из списка.", "Выбор",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            int sid = _cfg.SlaveId, num = ce.TableNumber;
            string desc = ce.Description;
            new Thread(() =>
            {
                // A null service, which happens when polling stopped in the meantime, counts as
                // failure.
                bool ok = _modbus?.WriteActiveCalib((byte)sid, num) == true;
                _UiInvoke(() =>
                {
                    if (ok)
                    {
                        TbCalibBadge.Text       = $"№ {num}";
                        TbCalibBadge.Foreground = (Brush)Application.Current.Resources["GreenBrush"];
                        // Авто-запись: немедленно сбрасываем — следующая строка будет с новой таблицей
                        _activeCalibEntry = ce;
                        EventLogger.Log(_serialNumber,
                            $"📋 Калибровка применена вручную: №{num} — {desc}");
                        MessageBox.Show($"Таблица №{num} активирована\n\n{desc}", "Готово",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show("Прибор отклонил запись (Modbus error).", "Ошибка",
                            MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                });
            }) { IsBackground = true }.Start();
        }

        // ================================================================
        // RESTART / LOG
        // ================================================================
        private void BtnRestart_Click(object sender, RoutedEventArgs e)
        {
            // StopPolling runs first so the old loop sees _running false. The old thread is
            // captured before StartPolling replaces _pollThread, and a background thread waits up
            // to 3 s for it before starting again on the UI thread.
            if (_restarting) return;
            _restarting = true;
            EventLogger.Log(_serialNumber, "↺ Перезапуск");
            StopPolling();
            var threadToWait = _pollThread;
            new Thread(() =>
            {
                try { threadToWait?.Join(3000); } catch { }
                _UiInvoke(() =>
                {
                    _restarting = false;
                    StartPolling();
                });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// A log window needs the serial number. An open window is brought to the front, not
        /// duplicated.
        /// </summary>
        private void BtnLog_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_serialNumber))
            {
                MessageBox.Show("С/Н прибора ещё не получен.\n" +
                                "Подключите влагомер и дождитесь появления «С/Н: …» в заголовке.",
                                "Журнал событий", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (_logWindow != null && _logWindow.IsLoaded)
            {
                _logWindow.Activate();
                return;
            }
            _logWindow = new LogWindow(_serialNumber, _cfg.Name) { Owner = Window.GetWindow(this) };
            _logWindow.Show();
        }

        /// <summary>
        /// Called from the poll loop every tenth good reading. It does nothing when the register
        /// cannot be read, when the table is unchanged, or when the number is not in the registry
        /// built at session start.
        /// </summary>
        private void _CheckActiveCalib(byte sid)
        {
            int? active = _modbus?.ReadActiveCalib(sid);
            if (active == null) return;
            // Сравниваем по номеру таблицы в структуре
            var current = _activeCalibEntry;
            if (current != null && current.TableNumber == active.Value) return;

            var found = _calibEntries.Values.FirstOrDefault(e => e.TableNumber == active.Value);
            if (found == null) return;

            // Only the entry is replaced here. The new CSV section header appears with the next
            // row _WriteAutoSaveCsv writes.
            _activeCalibEntry = found;
            EventLogger.Log(_serialNumber, $"📋 Прибор сменил калибровку: №{active} — {found.Description}");
            // Авто-запись: следующая строка будет с записью смены калибровки (в _WriteAutoSaveCsv)
            _UiInvoke(() =>
            {
                TbCalibBadge.Text        = $"№ {active}";
                CbCalib.SelectedItem     = found.DisplayName;
                _FlashCalibBadge();
            });
        }

        /// <summary>
        /// Turns the badge yellow for four seconds. A one-shot timer stops itself and restores the
        /// normal colour only if the panel is still alive.
        /// </summary>
        private void _FlashCalibBadge()
        {
            if (!_alive) return;
            TbCalibBadge.Foreground = (Brush)Application.Current.Resources["YellowBrush"];
            var timer = new System.Windows.Threading.DispatcherTimer
                { Interval = TimeSpan.FromSeconds(4) };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                if (_alive) TbCalibBadge.Foreground = (Brush)Application.Current.Resources["TextBrush"];
            };
            timer.Start();
        }

        // ================================================================
        // RENAME — двойной клик для переименования
        // ================================================================

        private void TbDeviceName_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Needs a double click. Marking the event handled keeps a second handler, such as the
            // panel drag, from acting on it.
            if (e.ClickCount < 2) return;
            // Двойной клик: показать поле редактирования
            TbDeviceNameEdit.Text = TbDeviceName.Text;
            TbDeviceName.Visibility = Visibility.Collapsed;
            TbDeviceNameEdit.Visibility = Visibility.Visible;
            TbDeviceNameEdit.Focus();
            TbDeviceNameEdit.SelectAll();
            e.Handled = true;
        }

        /// <summary>
        /// Escape restores the stored name before hiding the box, so the LostFocus commit that
        /// follows finds no change.
        /// </summary>
        private void TbDeviceNameEdit_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter || e.Key == System.Windows.Input.Key.Return)
            {
                _CommitRename();
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Escape)
            {
                // Отмена: восстановить label без изменений (LostFocus → _CommitRename тогда ничего не меняет)
                TbDeviceNameEdit.Text = _cfg.Name;
                TbDeviceNameEdit.Visibility = Visibility.Collapsed;
                TbDeviceName.Visibility = Visibility.Visible;
            }
        }

        private void TbDeviceNameEdit_LostFocus(object sender, RoutedEventArgs e) => _CommitRename();

        /// <summary>
        /// Empty or unchanged names are discarded without saving or logging. The edit box is hidden
        /// in every case.
        /// </summary>
        private void _CommitRename()
        {
            string newName = (TbDeviceNameEdit.Text ?? "").Trim();
            if (newName.Length > 0 && newName != _cfg.Name)
            {
                string old = _cfg.Name;
                _cfg.Name = newName;
                TbDeviceName.Text = newName;
                _saveSettings?.Invoke();
                EventLogger.Log(_serialNumber, $"✏ Переименован: «{old}» → «{newName}»");
            }
            TbDeviceNameEdit.Visibility = Visibility.Collapsed;
            TbDeviceName.Visibility = Visibility.Visible;
        }

        // Сворачивание / разворачивание
        private void BtnCollapse_Click(object sender, RoutedEventArgs e)
        {
            // Циклически: 0 → 1 (только график) → 2 (только показания) → 0
            _viewMode = (_viewMode + 1) % 3;
            // Steps the view mode through 0, 1 and 2 in turn, then applies it.
            _ApplyCompactState();
        }

        /// <summary>
        /// Mode 0 shows the chart card and bottom grid. Mode 1 hides both and the alarm banner.
        /// Mode 2 shows the chart card but hides the bottom grid. Modes 1 and 2 align the panel to
        /// the top so it shrinks to its content.
        /// </summary>
        private void _ApplyCompactState()
        {
            switch (_viewMode)
            {
                case 0:
                    CardChart.Visibility = Visibility.Visible;
                    BottomGrid.Visibility = Visibility.Visible;
                    AlarmBanner.Visibility = _alarmActive ? Visibility.Visible : Visibility.Collapsed;
                    BtnCollapse.Content = "▼"; BtnCollapse.ToolTip = "Скрыть до показаний";
                    VerticalAlignment = VerticalAlignment.Stretch;
                    break;
                case 1:
                    CardChart.Visibility = Visibility.Collapsed;
                    BottomGrid.Visibility = Visibility.Collapsed;
                    AlarmBanner.Visibility = Visibility.Collapsed;
                    BtnCollapse.Content = "▶"; BtnCollapse.ToolTip = "Показать только график";
                    VerticalAlignment = VerticalAlignment.Top;
                    break;
                case 2:
                    CardChart.Visibility = Visibility.Visible;
                    BottomGrid.Visibility = Visibility.Collapsed;
                    AlarmBanner.Visibility = _alarmActive ? Visibility.Visible : Visibility.Collapsed;
                    BtnCollapse.Content = "▲"; BtnCollapse.ToolTip = "Развернуть полностью";
                    VerticalAlignment = VerticalAlignment.Top;
                    break;
            }
            // Строка графика держит 180 px только пока график виден
            ChartRow.MinHeight = _viewMode == 1 ? 0 : 180;
        }

        // ================================================================
        // ИЗМЕНЕНИЕ ПОРТА (из заголовка панели)
        // ================================================================

        private void CbPort_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null item comes from an ItemsSource reset and is ignored. Only the config and the
            // port line change; the open connection keeps its port until a restart or an auto
            // reconnect.
            string newVal = CbPort.SelectedItem as string;
            if (newVal == null) return; // ItemsSource переустановлен — проигнорировано
            // Example: "COM3 PRITEZO (123)" gives "COM3". Choosing the placeholder clears the
            // port, and StartPolling then refuses to start.
            string selected = newVal == _portNone ? "" : newVal.Split(' ')[0]; // "COM3 PRITEZO (123)" → "COM3"
            if (selected == _cfg.Port) return;

            _cfg.Port = selected;
            _firmwareVersion = "";
            _UpdatePortInfo();
            _saveSettings?.Invoke();
        }

        // ================================================================
        // КОНТЕКСТНОЕ МЕНЮ ПОКАЗАНИЙ
        // ================================================================
        private void MnuCopyHum_Click(object sender, RoutedEventArgs e)
        {
            try { Clipboard.SetText(TbHumidity.Text); } catch { }
        }
        private void MnuCopyTemp_Click(object sender, RoutedEventArgs e)
        {
            try { Clipboard.SetText(TbTemperature.Text); } catch { }
        }

        /// <summary>
        /// Runs the action synchronously on the UI thread, so the calling poll thread waits for it
        /// to finish. It does nothing for a discarded panel, and exceptions, including those from a
        /// shut-down dispatcher, are swallowed.
        /// </summary>
        private void _UiInvoke(Action a)
        {
            if (!_alive) return;
            try { Dispatcher.Invoke(a); } catch { }
        }

        // Элементы панели для режима обучения
        internal FrameworkElement TutHeader => PanelHeader;
        internal Button TutToggle => BtnToggle;
        internal Button TutRestart => BtnRestart;
        internal Button TutCollapse => BtnCollapse;
        internal Button TutLog => BtnLog;
        internal Button TutAutoSave => BtnAutoSave;
        internal FrameworkElement TutHumidity => CardHumidity;
        internal FrameworkElement TutTemperature => CardTemperature;
        internal FrameworkElement TutChart => CardChart;
        internal FrameworkElement TutAnalysis => CardAnalysis;
        internal FrameworkElement TutCalibration => CardCalibration;
        internal FrameworkElement TutSettings => CardSettings;

        // ================================================================
        // DRAG & DROP — перетаскивание панелей местами
        // ================================================================
        private System.Windows.Point _dragStartPoint;
        /// <summary>
        /// The press position, in window coordinates, is kept so MouseMove can tell a drag from a
        /// click.
        /// </summary>
        private void DragHandle_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            _dragStartPoint = e.GetPosition(null);
        }

        private void DragHandle_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
            var pos = e.GetPosition(null);
            if (Math.Abs(pos.X - _dragStartPoint.X) > SystemParameters.MinimumHorizontalDragDistance ||
                Math.Abs(pos.Y - _dragStartPoint.Y) > SystemParameters.MinimumVerticalDragDistance)
            {
                // The payload is just this panel's slot index as an int, which DragOver and Drop
                // check for.
                DragDrop.DoDragDrop(this, SlotIndex, DragDropEffects.Move);
            }
        }

        /// <summary>
        /// Only int payloads are accepted, and the target border is highlighted while one hovers.
        /// This border change can override an alarm frame until the alarm state next changes.
        /// </summary>
        private void RootBorder_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(typeof(int)))
            {
                e.Effects = DragDropEffects.Move;
                // Подсветка границей показывает потенциальную цель перетаскивания.
                RootBorder.BorderBrush = Application.Current.Resources["AccentBrush"] as Brush ?? RootBorder.BorderBrush;
                RootBorder.BorderThickness = new Thickness(2);
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        private void RootBorder_DragLeave(object sender, DragEventArgs e)
        {
            RootBorder.BorderBrush = Application.Current.Resources["Border2Brush"] as Brush ?? RootBorder.BorderBrush;
            RootBorder.BorderThickness = new Thickness(1);
        }

        /// <summary>
        /// Restores the border, then asks the owner to swap slots unless the panel was dropped on
        /// itself.
        /// </summary>
        private void RootBorder_Drop(object sender, DragEventArgs e)
        {
            RootBorder.BorderBrush = Application.Current.Resources["Border2Brush"] as Brush ?? RootBorder.BorderBrush;
            RootBorder.BorderThickness = new Thickness(1);

            if (!e.Data.GetDataPresent(typeof(int))) return;
            var fromIndex = (int)e.Data.GetData(typeof(int));
            if (fromIndex != SlotIndex)
            {
                SwapWithSlotRequested?.Invoke(this, fromIndex);
            }
            e.Handled = true;
        }

        // ================================================================
        // СОБЫТИЕ Для MainWindow: обмен панели между слотами
        // ================================================================
        public event EventHandler<int> SwapWithSlotRequested;
        /// <summary>
        /// Set by the owner and used as the drag payload. The event receives the source slot index.
        /// </summary>
        public int SlotIndex { get; internal set; }

        // ================================================================
        // ПУБЛИЧНЫЕ СВОЙСТВА
        // ================================================================
        private MeasurementData _lastMeasData;
        /// <summary>
        /// True only when auto-save is enabled, has a path, and polling is running, the same test
        /// as the green button state.
        /// </summary>
        public bool IsAutoSaveActive => _cfg != null && _cfg.AutoSaveEnabled
                                            && !string.IsNullOrWhiteSpace(_cfg.AutoSavePath) && _running;
        public bool IsPolling => _running;
        public string SerialNumber => _serialNumber;

        // ================================================================
        // СЕРИЯ С ПОДСКАЗКОЙ ПО ИСТОРИИ
        // ================================================================
        private class FastLineSeries : LineSeries
        {
            /// <summary>
            /// Line series that answers tracker hovers from the stored history snapshot, not from
            /// its drawn points, so hovering a downsampled line still finds the nearest real
            /// reading.
            /// </summary>
            private MeasurePoint[] _snap;
            private int _snapCount;

            public bool IsHum { get; set; }

            public void SetHistory(MeasurePoint[] snapshot, int count)
            {
                _snap = snapshot;
                _snapCount = count;
            }

            // Подсказка трекера: ближайшая по времени точка истории (двоичный поиск)
            public override TrackerHitResult GetNearestPoint(ScreenPoint point, bool interpolate)
            {
                // Returns no hit before the first SetHistory or before the axes are attached.
                if (_snap == null || _snapCount == 0 || XAxis == null || YAxis == null) return null;

                double x = XAxis.InverseTransform(point.X);
                // Finds the first point with time ≥ x, then steps left if the previous point is
                // nearer. Example: times 10, 20, 30 s and x = 24 give lo = 2, toLeft 4 and toRight
                // 6, so the 20 s point wins. On a tie the later point wins.
                int lo = 0, hi = _snapCount - 1;
                while (lo < hi)
                {
                    int mid = (lo + hi) >> 1;
                    if (DateTimeAxis.ToDouble(_snap[mid].Time) < x) lo = mid + 1;
                    else hi = mid;
                }
                if (lo > 0)
                {
                    double toLeft = x - DateTimeAxis.ToDouble(_snap[lo - 1].Time);
                    double toRight = DateTimeAxis.ToDouble(_snap[lo].Time) - x;
                    if (toLeft < toRight) lo--;
                }

                var p = _snap[lo];
                double y = IsHum ? p.Hum : p.Temp;
                // Hovering a temperature gap returns no hit, so no tracker appears there.
                if (double.IsNaN(y)) return null;

                double tx = DateTimeAxis.ToDouble(p.Time);
                string text = IsHum
                    ? $"💧 Влажность: {y:F2} %\nВремя: {p.Time:HH:mm:ss}"
                    : $"🌡 Температура: {y:F1} °C\nВремя: {p.Time:HH:mm:ss}";
                return new TrackerHitResult
                {
                    Series = this,
                    DataPoint = new DataPoint(tx, y),
                    Position = new ScreenPoint(XAxis.Transform(tx), YAxis.Transform(y)),
                    Item = p,
                    Index = lo,
                    Text = text
                };
            }
        }

        // Точка истории измерений
        internal struct MeasurePoint
        {
            /// <summary>
            /// History entry. Temp is NaN when no temperature was read. Every consumer skips NaN
            /// temperatures, while Hum is always a number.
            /// </summary>
            public DateTime Time;
            public double Hum;
            public double Temp;
        }
    }
}
