using System.Drawing.Imaging;

namespace Torrimex.Navsuite.PPI.AlphaHandlers
{
    /// <summary>
    /// Before and After are meant to bracket a WriteImage. The low nibble carries intensity through
    /// the write, and the high nibble is then rebuilt from alpha16.
    /// </summary>
    public class LowRestorePaletteMode : IAlphaHandler
    {

        public void Before(int[] imageBuffer, int maxTransparent)
        {
            // During the WriteImage, clear the high nibble of the alpha byte, keeping the low nibble
            AlphaHandlerCommon.ClearAlpha(imageBuffer);
        }

        public void After(int[] imageBuffer, byte alpha16, int[] palette, int maxTransparent)
        {
            // After the WriteImage, overwrite the color with the palette color (low nibble)
            AlphaHandlerCommon.SetColorsFromIntentsity(imageBuffer, alpha16, palette, maxTransparent, false);
        }
    }
}
