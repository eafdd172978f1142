/*
 * Shows one device's event log, which is stored as a text file of "## " date headings, each
 * followed by pipe-delimited table rows. _Reload drives every refresh. It asks EventLogger for the
 * file path and parses the file into one flat list of header and row entries, with the newest
 * section and the newest row first. It then colours each row by category and lets _ApplyFilter
 * build the visible list from the four category checkboxes. _allEntries keeps the last parse, so a
 * checkbox change refilters without reading the file again, and a five-second timer repeats the
 * reload until the window closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using QuavaRix.Services;

namespace QuavaRix
{
    // ══════════════════════════════════════════════════════════════════════════
    //  Модель строки журнала
    // ══════════════════════════════════════════════════════════════════════════
    public class LogEntry
    {
        public bool IsHeader { get; set; }
        public string Header { get; set; }  // заголовок даты "📅 2026-04-06"
        public string Time { get; set; }
        public string Action { get; set; }
        public string Category { get; set; }
        public Brush ActionBrush { get; set; }
    }

    public partial class LogWindow : Window
    {
        /// <summary>
        /// Used on every reload, clear and open to ask EventLogger for the same file path.
        /// </summary>
        private readonly string _serialNumber;
        private readonly DispatcherTimer _refreshTimer;
        /// <summary>
        /// Last parsed file contents, headers included, in display order; it is replaced as a whole
        /// on each reload and never edited in place.
        /// </summary>
        private List<LogEntry> _allEntries = new List<LogEntry>();
        /// <summary>
        /// Stays false until the first load finishes, so checkbox events raised while the window is
        /// still being built are ignored.
        /// </summary>
        private bool _filterReady;

        public LogWindow(string serialNumber, string deviceName)
        {
            InitializeComponent();
            _serialNumber = serialNumber;
            Title = $"Журнал — {deviceName}  |  С/Н: {serialNumber}";
            TbWindowTitle.Text = $"{deviceName}  |  С/Н: {serialNumber}";

            _Reload();
            // Set only after _Reload, which has already filtered once, so that from here on
            // Filter_Changed refilters on each checkbox change.
            _filterReady = true;

            // Авто-обновление каждые 5 сек
            _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            // Every five seconds the file is re-read in full, recoloured and refiltered. The view
            // keeps its scroll position, so older entries being read stay in view.
            _refreshTimer.Tick += (s, e) => _Reload(scrollToTop: false);
            _refreshTimer.Start();

            // Stopping the timer on close means no further reloads run against the closed window.
            Closed += (s, e) => _refreshTimer.Stop();
        }

        // ─── Загрузка и парсинг ───
        private void _Reload(bool scrollToTop = true)
        {
            string path = EventLogger.GetFilePath(_serialNumber);
            // The list is rebuilt from the file each time, so entries from a previous load never
            // linger.
            _allEntries = _ParseLogFile(path);
            // Назначаем цвета
            foreach (var e in _allEntries)
                if (!e.IsHeader) e.ActionBrush = _BrushForCategory(e.Category);
            // The new entries are shown through the current checkbox state, so a reload keeps the
            // user's filter.
            _ApplyFilter();
            if (scrollToTop) ScrollLog.ScrollToTop();
        }

        /// <summary>
        /// Maps a category from _DetectCategory to a brush from the application resources;
        /// "Connection" has no case of its own and falls to AccentBrush, like any unknown value.
        /// </summary>
        private Brush _BrushForCategory(string cat)
        {
            var r = Application.Current.Resources;
            switch (cat)
            {
                case "ConnOk": case "AlarmOk": return (Brush)r["GreenBrush"];
                case "ConnLost": return (Brush)r["OrangeBrush"];
                case "Alarm": return (Brush)r["RedBrush"];
                case "Calib": return (Brush)r["CyanBrush"];
                case "System": return (Brush)r["YellowBrush"];
                default: return (Brush)r["AccentBrush"];
            }
        }

        // ─── Фильтрация ───
        private void _ApplyFilter()
        {
            bool showConn = ChkConn.IsChecked == true;
            bool showAlarm = ChkAlarm.IsChecked == true;
            bool showCalib = ChkCalib.IsChecked == true;
            bool showSystem = ChkSystem.IsChecked == true;

            var filtered = new List<LogEntry>();
            // A date header is held back until a visible row under it appears, so a date whose
            // rows are all filtered out shows no heading; for example, a section with only "Calib"
            // rows disappears entirely when ChkCalib is off.
            LogEntry pendingHeader = null;

            foreach (var e in _allEntries)
            {
                if (e.IsHeader) { pendingHeader = e; continue; }
                bool show;
                switch (e.Category)
                {
                    case "Connection": case "ConnOk": case "ConnLost": show = showConn; break;
                    case "Alarm": case "AlarmOk": show = showAlarm; break;
                    case "Calib": show = showCalib; break;
                    case "System": show = showSystem; break;
                    // Any category not listed here is always shown, whatever the checkboxes say.
                    default: show = true; break;
                }
                if (!show) continue;

                // Добавляем заголовок только если нужен и ещё не добавлен
                if (pendingHeader != null)
                {
                    filtered.Add(pendingHeader);
                    pendingHeader = null;
                }
                filtered.Add(e);
            }

            // A new list is assigned each time, so the control rebinds to the freshly filtered
            // entries.
            LogList.ItemsSource = filtered;
        }

        private void Filter_Changed(object sender, RoutedEventArgs e)
        {
            if (!_filterReady) return;
            _ApplyFilter();
        }

        // ─── Парсинг файла ───
        private static List<LogEntry> _ParseLogFile(string path)
        {
            var result = new List<LogEntry>();
            // A device with no log file yet simply shows an empty list.
            if (!File.Exists(path)) return result;

            // Any read or parse failure is swallowed, so the window shows whatever was collected,
            // possibly nothing, instead of failing.
            try
            {
                var lines = File.ReadAllLines(path, System.Text.Encoding.UTF8);
                // Группируем: каждая секция (## date + таблица)
                var sections = new List<List<LogEntry>>();
                List<LogEntry> current = null;

                foreach (string line in lines)
                {
                    if (line.StartsWith("## "))
                    {
                        // Новая секция: заголовок + таблица
                        current = new List<LogEntry>();
                        // Substring(3) drops the "## " marker and keeps the heading text.
                        current.Add(new LogEntry { IsHeader = true, Header = "📅  " + line.Substring(3) });
                        sections.Add(current);
                    }
                    else if (line.StartsWith("| ") && !line.Contains("---") && current != null)
                    {
                        // A row "| 12:03 | ⚠ text |" splits into four parts (empty, time, action,
                        // empty), so index 1 is the time. The action is everything up to the
                        // closing '|', since a multi-alarm row joins its alarms with " | ".
                        var parts = line.Split('|');
                        if (parts.Length >= 4)
                        {
                            string time = parts[1].Trim();
                            // For "| 12:03 | 🚨 A | 🚨 B |" the split gives five parts, so
                            // parts.Length - 3 = 2 parts from index 2 are rejoined and trimmed to
                            // "🚨 A | 🚨 B".
                            string action = string.Join("|", parts, 2, parts.Length - 3).Trim();
                            // Rows with an empty time and the table's "Время" column-title row are
                            // skipped; rows that appear before the first "## " heading were
                            // already skipped because current is null.
                            if (time.Length > 0 && time != "Время")
                            {
                                string cat = _DetectCategory(action);
                                current.Add(new LogEntry { IsHeader = false, Time = time, Action = action, Category = cat });
                            }
                        }
                    }
                }

                // Разворачиваем: новейшая дата первой; внутри секции — последние сверху
                sections.Reverse();
                // After the reverse, the section written last in the file comes first, and each
                // section's header stays at index 0 ahead of its reversed rows.
                foreach (var sec in sections)
                {
                    result.Add(sec[0]); // заголовок
                    for (int i = sec.Count - 1; i >= 1; i--) result.Add(sec[i]); // данные — с конца к началу
                }
            }
            catch { }

            return result;
        }

        private static string _DetectCategory(string action)
        {
            // Prefixes are tested in this order, and anything unmatched counts as "Connection";
            // the two "✅" cases are told apart only by the word after the mark.
            if (action.StartsWith("▶") || action.StartsWith("■") || action.StartsWith("↺")) return "Connection";
            if (action.StartsWith("✅ Связь")) return "ConnOk";
            if (action.StartsWith("⚠")) return "ConnLost";
            if (action.StartsWith("🚨")) return "Alarm";
            if (action.StartsWith("✅ Тревога")) return "AlarmOk";
            if (action.StartsWith("📋")) return "Calib";
            if (action.StartsWith("✏")) return "System";
            return "Connection";
        }

        // ─── Кнопки ───
        private void BtnRefresh_Click(object sender, RoutedEventArgs e) => _Reload();

        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            string path = EventLogger.GetFilePath(_serialNumber);
            var result = MessageBox.Show(
                $"Очистить журнал событий?\n\nФайл будет удалён:\n{path}",
                "Очистить журнал", MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Any answer other than Yes, including closing the dialog, leaves the log untouched.
            if (result != MessageBoxResult.Yes) return;
            EventLogger.ClearLog(_serialNumber);
            // Reloads at once so the view shows the cleared state instead of waiting for the next
            // timer tick.
            _Reload();
        }

        private void BtnOpenFile_Click(object sender, RoutedEventArgs e)
        {
            string path = EventLogger.GetFilePath(_serialNumber);
            try
            {
                if (File.Exists(path))
                    Process.Start(path); // открывает в ассоциированной программе
                else
                    MessageBox.Show($"Файл журнала ещё не создан:\n{path}", "Открыть файл", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // A failure to launch the file's program is reported in a dialog instead of being
                // thrown.
                MessageBox.Show($"Не удалось открыть файл:\n{ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
