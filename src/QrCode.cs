using System.Drawing;
using QRCoder;

namespace Syvara.PcRemote
{
    internal static class QrCode
    {
        /// <summary>The QR code of the text, dark on white with its quiet zone, moduleSize pixels a module.</summary>
        public static Image Render(string text, int moduleSize)
        {
            using (QRCodeGenerator generator = new QRCodeGenerator())
            using (QRCodeData data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M))
            using (QRCode code = new QRCode(data))
                return code.GetGraphic(moduleSize);
        }
    }
}
