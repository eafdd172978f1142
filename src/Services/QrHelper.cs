using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;

namespace QuavaRix.Services
{
    /// <summary>Draws QR codes as WPF bitmaps; QRCoder does the encoding.</summary>
    internal static class QrHelper
    {
        /// <summary>
        /// The QR code of text: modules in the colour (r, g, b) on white, n pixels per module,
        /// quiet zone included. The bitmap is frozen, so any thread may use it.
        /// </summary>
        public static ImageSource Generate(string text, byte r, byte g, byte b, int n)
        {
            using (QRCodeData data = QRCodeGenerator.GenerateQrCode(text, QRCodeGenerator.ECCLevel.M))
            {
                var matrix = data.ModuleMatrix;
                int size = matrix.Count * n;
                var pixels = new byte[size * size * 4];
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                    {
                        bool dark = matrix[y / n][x / n];
                        int i = (y * size + x) * 4;
                        pixels[i] = dark ? b : (byte)255;
                        pixels[i + 1] = dark ? g : (byte)255;
                        pixels[i + 2] = dark ? r : (byte)255;
                        pixels[i + 3] = 255;
                    }
                var bitmap = BitmapSource.Create(size, size, 96, 96, PixelFormats.Bgra32, null, pixels, size * 4);
                bitmap.Freeze();
                return bitmap;
            }
        }
    }
}
