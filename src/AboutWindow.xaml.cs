/*
 * Fills an about dialog when it loads, setting a version line, company text and contact fields,
 * applying localized strings, and drawing a QR image of a contact card. Clicking the site or mail
 * fields passes the address to the shell, and Escape or the close button close the window.
 */
using System.Windows;
using System.Windows.Input;
using System.Diagnostics;
using QuavaRix.Services;

namespace QuavaRix
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
        }

        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // TrimStart removes every leading V or v, so a version of V2.1 is shown as 2.1.
            TbVersionLine.Text = LocalizationService.Format("AboutVersionFormat",
                AppStrings.Version.TrimStart('V', 'v'),
                "© 1993–2026 Example Devices Ltd");
            TbCompanyName.Text = "Example Devices Ltd";
            TbCompanySub.Text = LocalizationService.Get("AboutCompanySubline");
            TbDescription.Text = LocalizationService.Get("AboutDescription");

            TbSite.Text = "vendor.example";
            TbSiteSw.Text = "vendor.example/software";
            TbMail.Text = "info@vendor.example";
            TbPhone1.Text = "+7 (800) 555-01-01";
            TbPhone2.Text = "+7 (900) 555-01-02";

            LocalizationService.Localize(this);

            try
            {
                var vcard = "BEGIN:VCARD\r\n" +
                    "VERSION:3.0\r\n" +
                    "FN:Example Devices\r\n" +
                    "ORG:Example Devices Ltd\r\n" +
                    "TEL;TYPE=WORK,VOICE:+78005550101\r\n" +
                    "TEL;TYPE=CELL:+79005550102\r\n" +
                    "URL:https://vendor.example/\r\n" +
                    "EMAIL:info@vendor.example\r\n" +
                    "END:VCARD";
                // If building the QR image throws, the exception is ignored and the image stays
                // unset, so the window still opens.
                ImgQr.Source = QrHelper.Generate(vcard, 0, 0, 0, 6);
            }
            catch { }
        }

        void Window_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Escape) Close(); }

        void TbSite_Click(object s, MouseButtonEventArgs e) { _Open("https://vendor.example/"); }
        void TbSiteSw_Click(object s, MouseButtonEventArgs e) { _Open("https://vendor.example/software"); }
        void TbMail_Click(object s, MouseButtonEventArgs e) { _Open("mailto:info@vendor.example"); }

        static void _Open(string url)
        {
            // UseShellExecute makes the system's default handler open the web or mailto address; a
            // failed launch is ignored.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        void BtnClose_Click(object sender, RoutedEventArgs e) { Close(); }
    }
}
