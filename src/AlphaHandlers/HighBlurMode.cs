/*
 * Implements the alpha handler by running the common alpha shift both before and after, with only
 * the alpha value differing between the two calls.
 */
namespace Torrimex.Navsuite.PPI.AlphaHandlers
{
    public class HighBlurMode : IAlphaHandler
    {
        #region IAlphaHandler Members

        public void Before(int[] imageBuffer, int maxTransparent)
        {
            AlphaHandlerCommon.ShiftAlpha(imageBuffer, 0xff, maxTransparent);
        }

        /// <summary>
        /// The palette argument is ignored here, and alpha16 replaces the fixed 0xff used in
        /// Before.
        /// </summary>
        public void After(int[] imageBuffer, byte alpha16, int[] palette, int maxTransparent)
        {
            AlphaHandlerCommon.ShiftAlpha(imageBuffer, alpha16, maxTransparent);
        }

        #endregion
    }
}
