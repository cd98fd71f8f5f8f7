/*
 * Alpha handler that strips alpha with AlphaHandlerCommon.ClearAlpha before a transform and
 * reapplies the given alpha with SetAlpha after it; the palette argument is not used.
 */
namespace Torrimex.Navsuite.PPI.AlphaHandlers
{
    public class LowOrderBlurMode: IAlphaHandler
    {
        #region Public and Internal methods

        public void Before(int[] imageBuffer, int maxTransparent)
        {
            AlphaHandlerCommon.ClearAlpha(imageBuffer);
        }

        public void After(int[] imageBuffer, byte alpha16, int[] palette, int maxTransparent)
        {
            AlphaHandlerCommon.SetAlpha(imageBuffer, alpha16, maxTransparent);
        }

        #endregion // Public and Internal methods

    }
}
