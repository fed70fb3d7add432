using System.Drawing;
using System.Drawing.Text;

namespace Captain_EPM_Addin.UI.Controls
{
    /// <summary>The logo followed by the product name, as one image for headers.</summary>
    public static class LogoWithTextRenderer
    {
        /// <summary>
        /// size is the logo's height in pixels; darkMode draws the name in light text for a dark
        /// background, otherwise in dark text.
        /// </summary>
        public static Image GetLogoWithText(int size, bool darkMode)
        {
            const string name = "Captain EPM";
            using (var font = new Font("Segoe UI", size * 0.5f, FontStyle.Bold, GraphicsUnit.Pixel))
            {
                Size textSize;
                using (var probe = new Bitmap(1, 1))
                using (var g = Graphics.FromImage(probe))
                    textSize = Size.Ceiling(g.MeasureString(name, font));
                var bmp = new Bitmap(size + size / 4 + textSize.Width, size);
                using (var g = Graphics.FromImage(bmp))
                using (var logo = LogoRenderer.GetLogo(size, size))
                using (var brush = new SolidBrush(darkMode ? ThemeManager.Dark.TextPrimary : ThemeManager.Light.TextPrimary))
                {
                    g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                    g.DrawImage(logo, 0, 0, size, size);
                    g.DrawString(name, font, brush, size + size / 4, (size - textSize.Height) / 2f);
                }
                return bmp;
            }
        }
    }
}
