using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Syvara.PcRemote
{
    /// <summary>One shared frame: the JPEG of the chosen area and the height of its screen.</summary>
    internal sealed class CapturedFrame
    {
        public byte[] Jpeg;
        public int FullHeight;
    }

    internal static class DesktopFrameCapture
    {
        /// <summary>Reads the area of the screen as it is shown, at its own size, as a JPEG.</summary>
        public static CapturedFrame Read(Rectangle area, int fullHeight)
        {
            using (Bitmap image = new Bitmap(area.Width, area.Height))
            using (MemoryStream jpeg = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(image)) g.CopyFromScreen(area.Location, Point.Empty, area.Size);
                image.Save(jpeg, ImageFormat.Jpeg);
                return new CapturedFrame { Jpeg = jpeg.ToArray(), FullHeight = fullHeight };
            }
        }
    }
}
