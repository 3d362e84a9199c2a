using System.IO;
using QRCoder;

namespace PBL.Utilities
{
    /// <summary>A QR code of a text (a QR payload), encoded and drawn as a PNG image.</summary>
    public class CodeDescriptor
    {
        private readonly string content;
        private QRCodeData data;

        private CodeDescriptor(string content)
        {
            this.content = content;
        }

        /// <summary>A descriptor of the text, or none for an empty text.</summary>
        public static CodeDescriptor Init(string content)
        {
            return string.IsNullOrWhiteSpace(content) ? null : new CodeDescriptor(content);
        }

        /// <summary>Encodes the text; false when it does not fit in a QR code.</summary>
        public bool TryEncode()
        {
            try
            {
                using (var generator = new QRCodeGenerator())
                {
                    data = generator.CreateQrCode(content, QRCodeGenerator.ECCLevel.M);
                }
                return true;
            }
            catch (QRCoder.Exceptions.DataTooLongException)
            {
                return false;
            }
        }

        /// <summary>Writes the encoded code as a PNG image.</summary>
        public void Render(Stream stream)
        {
            byte[] png = new PngByteQRCode(data).GetGraphic(10);
            stream.Write(png, 0, png.Length);
        }
    }
}
