/*
 * Before shifts alpha with a fixed 0xff, and After sets colours from intensity through the
 * supplied palette, passing true as the final flag.
 */
namespace Torrimex.Navsuite.PPI.AlphaHandlers
{
    public class HighRestorePaletteMode : IAlphaHandler
    {
        #region IAlphaHandler Members

        public void Before(int[] imageBuffer, int maxTransparent)
        {
            AlphaHandlerCommon.ShiftAlpha(imageBuffer, 0xff, maxTransparent);
        }

        /// <summary>
        /// Unlike the blur mode, After uses the palette argument.
        /// </summary>
        public void After(int[] imageBuffer, byte alpha16, int[] palette, int maxTransparent)
        {
            AlphaHandlerCommon.SetColorsFromIntentsity(imageBuffer, 
                alpha16, 
                palette, 
                maxTransparent, 
                true);
        }

        #endregion
    }
}
