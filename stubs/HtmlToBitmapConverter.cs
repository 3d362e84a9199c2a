// Stand-in for the HTML renderer that draws the customer receipt (a browser engine that can't be had here):
// it does not lay out the HTML; it returns a plain white image of the requested size, so that the receipt's
// image bytes (PNG) come back.
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace PBL.Utilities
{
    public class HtmlToBitmapConverter
    {
        public Bitmap Render(string html, Size size)
        {
            var image = new Bitmap(size.Width, size.Height);
            using (var graphics = Graphics.FromImage(image))
            {
                graphics.Clear(Color.White);
            }
            return image;
        }

        public static byte[] ImageToByteArray(Image image)
        {
            using (var stream = new MemoryStream())
            {
                image.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }
    }
}
