/*
 * A modal dialog that picks the CSV file path and interval for one device's auto-recording. The
 * file name is fixed to a base of today's date, serial number and device name, plus a user suffix;
 * only the folder and suffix can be edited. A live preview shows the full path. OK returns with
 * recording enabled, Disable returns the same path with it disabled, and Cancel returns false with
 * the result properties left at their defaults.
 */
using System;
using System.IO;
using System.Windows;
using QuavaRix.Services;
using Microsoft.Win32;

namespace QuavaRix
{
    public partial class AutoSaveDialog : Window
    {
        /// <summary>
        /// Built once in the constructor, so the date stays the same even if the dialog is left
        /// open past midnight.
        /// </summary>
        private readonly string _baseFileName;
        private readonly string _defaultDir;

        /// <summary>Полный путь к выбранному файлу</summary>
        public string ResultFilePath { get; private set; } = "";
        /// <summary>Интервал записи (секунд)</summary>
        public int ResultIntervalSeconds { get; private set; } = 60;
        /// <summary>true — сразу включить авто-запись, false — просто обновить имя файла</summary>
        public bool ResultEnabled { get; private set; } = false;

        /// <param name="okButtonText">Текст кнопки подтверждения («✔  ОК» или «Далее → (i/n)»).</param>
        public AutoSaveDialog(string currentPath, int intervalSeconds, bool enabled,
                              string deviceName, string serialNumber, string okButtonText)
        {
            InitializeComponent();
            _baseFileName = _BuildBaseFileName(deviceName, serialNumber);
            // .NET Framework's GetDirectoryName throws on an empty path.
            string currentDir = string.IsNullOrWhiteSpace(currentPath) ? "" : Path.GetDirectoryName(currentPath) ?? "";
            // The folder of the current path, or My Documents when there is none; it fills in for
            // an empty folder box.
            _defaultDir = currentDir.Length > 0
                ? currentDir
                : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            // The suffix is what the current file name adds after a base name. The 10-character
            // date is skipped, because the base name always carries today's date.
            string currentTail = Path.GetFileNameWithoutExtension(currentPath ?? "");
            currentTail = currentTail.Length > 10 ? currentTail.Substring(10) : "";
            // The base name always starts with the 10-character date, so this keeps "-SN-name".
            // For example, with a base name ending in "-SN7-probe" and a current file whose tail
            // is "-SN7-probe-b", the suffix becomes "-b"; if the serial or name has changed, the
            // suffix starts empty.
            string baseTail = _baseFileName.Substring(10);
            TbSuffix.Text = currentTail.StartsWith(baseTail, StringComparison.Ordinal)
                ? currentTail.Substring(baseTail.Length)
                : "";
            TbBaseName.Text = _baseFileName;
            // The box may be left empty even though the preview falls back to _defaultDir, and OK
            // then asks for a folder.
            TbDirectory.Text = currentDir;
            TbInterval.Text = intervalSeconds.ToString();
            TbHint.Text = enabled ? "Авто-запись сейчас включена." : "Авто-запись сейчас выключена.";
            BtnOk.Content = okButtonText;
            Loaded += OnLoaded;
            _UpdatePreview();
        }

        private static string _BuildBaseFileName(string deviceName, string serialNumber)
        {
            // Формат: ГГГГ-мм-дд-SNxxxxx-device-имя
            string date = DateTime.Today.ToString("yyyy-MM-dd");
            string sn   = _Sanitize(serialNumber);
            string name = _Sanitize(deviceName);

            // Null or blank parts get placeholders, so the name never has empty segments.
            if (string.IsNullOrWhiteSpace(sn))   sn   = "SN";
            if (string.IsNullOrWhiteSpace(name))  name = "device";

            return $"{date}-{sn}-{name}";
        }

        private static string _Sanitize(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            // Each character that is invalid in a file name becomes '_' before the trim, so a name
            // made only of such characters stays as underscores and is not replaced by a
            // placeholder.
            foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s.Trim();
        }

        private string _GetFullPath()
        {
            string dir    = TbDirectory.Text.Trim();
            // Only the suffix is sanitized; invalid folder characters make Path.Combine throw,
            // which the callers handle.
            string suffix = _Sanitize(TbSuffix.Text.Trim());
            if (string.IsNullOrWhiteSpace(dir)) dir = _defaultDir;
            string fileName = _baseFileName + suffix + ".csv";
            return Path.Combine(dir, fileName);
        }

        /// <summary>
        /// Path.Combine throws on a folder with characters invalid in a path. OK and Disable then
        /// get null after a warning, and the dialog stays open.
        /// </summary>
        private string _GetFullPathOrWarn()
        {
            try { return _GetFullPath(); }
            catch (ArgumentException)
            {
                MessageBox.Show("Папка содержит недопустимые символы.", "Авто-запись",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }
        }

        private void _UpdatePreview()
        {
            // Runs on every keystroke, so a half-typed invalid folder just clears the preview
            // instead of showing an error.
            try { TbPreview.Text = _GetFullPath(); }
            catch { TbPreview.Text = ""; }
        }

        private void TbDirectory_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
            => _UpdatePreview();

        private void TbSuffix_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
            => _UpdatePreview();

        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            // A save dialog is used to choose a folder: only the directory of the chosen file is
            // kept, and the name typed there is discarded.
            var dlg = new SaveFileDialog
            {
                Title            = "Выберите папку для авто-записи",
                Filter           = "CSV файлы (*.csv)|*.csv",
                DefaultExt       = ".csv",
                FileName         = _baseFileName + TbSuffix.Text.Trim() + ".csv",
            };
            // Открываем в текущей папке из диалога если она есть
            var curDir = TbDirectory.Text.Trim();
            if (!string.IsNullOrWhiteSpace(curDir) && Directory.Exists(curDir))
                dlg.InitialDirectory = curDir;
            else
                dlg.InitialDirectory = _defaultDir;

            if (dlg.ShowDialog() == true)
                TbDirectory.Text = Path.GetDirectoryName(dlg.FileName) ?? _defaultDir;
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TbDirectory.Text.Trim()))
            {
                MessageBox.Show("Укажите папку для сохранения.", "Авто-запись",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // For example, "0", "-5" or "abc" are refused here, and the dialog stays open.
            if (!int.TryParse(TbInterval.Text.Trim(), out int sec) || sec < 1)
            {
                MessageBox.Show("Интервал должен быть целым числом ≥ 1 (секунд).", "Авто-запись",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string path = _GetFullPathOrWarn();
            if (path == null) return;

            ResultFilePath          = path;
            ResultIntervalSeconds   = sec;
            ResultEnabled           = true;
            DialogResult = true;
            Close();
        }

        private void BtnDisable_Click(object sender, RoutedEventArgs e)
        {
            string path = _GetFullPathOrWarn();
            if (path == null) return;
            ResultFilePath        = path;
            // Unlike OK, a bad interval is not refused: "abc" gives 60, and "0" is clamped to 1.
            ResultIntervalSeconds = int.TryParse(TbInterval.Text.Trim(), out int sec) ? Math.Max(1, sec) : 60;
            ResultEnabled         = false;
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // The result properties keep their initial values ("", 60, false).
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Localization runs after the constructor has filled in the texts.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
            => LocalizationService.Localize(this);
    }
}
