// Stand-in for the NuGet package QrCode.Net (not served here): a control that paints the QR code
// of its Text, encoded by QRCoder with error correction level M and a quiet zone of four modules.
using System.Drawing;
using System.Windows.Forms;
using QRCoder;

namespace Gma.QrCodeNet.Encoding
{
    /// <summary>
    /// The namespace that RKSVLight imports beside the control's.
    /// </summary>
    internal static class NamespaceDoc
    {
    }
}

namespace Gma.QrCodeNet.Encoding.Windows.Forms
{
    public class QrCodeImgControl : Control
    {
        protected override void OnTextChanged(System.EventArgs e)
        {
            base.OnTextChanged(e);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.Clear(BackColor);
            if (string.IsNullOrEmpty(Text))
                return;

            using (var generator = new QRCodeGenerator())
            using (QRCodeData data = generator.CreateQrCode(Text, QRCodeGenerator.ECCLevel.M))
            {
                int modules = data.ModuleMatrix.Count;
                int size = System.Math.Min(ClientSize.Width, ClientSize.Height) / modules;
                int offset = (System.Math.Min(ClientSize.Width, ClientSize.Height) - size * modules) / 2;
                for (int y = 0; y < modules; y++)
                {
                    for (int x = 0; x < modules; x++)
                    {
                        if (data.ModuleMatrix[y][x])
                            e.Graphics.FillRectangle(Brushes.Black, offset + x * size, offset + y * size, size, size);
                    }
                }
            }
        }
    }
}
