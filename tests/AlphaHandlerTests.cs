/*
 * Checks the alpha handlers on hand-made pixels whose top nibble is alpha and whose bits 24-27
 * hold the intensity. Each of the four modes, run Before and then After, must set a visible
 * pixel's alpha to 3 and leave an alpha-0 pixel alone. SetAlpha and ShiftAlpha must change only
 * the pixels the expected values show.
 */
using System;
using Torrimex.Navsuite.PPI.AlphaHandlers;
using Xunit;

namespace Torrimex.Navsuite.PPI.Tests
{
    public class AlphaHandlerTests
    {
        // Palette colours carry their index in bits 24-27, as PPISettings.SetPalette makes them.
        static readonly int[] Palette = { 0x00FFFFFF, 0, 0, 0, 0, 0, 0, 0, 0, 0x09ABCDEF, 0, 0, 0, 0, 0, 0 };

        [Theory]
        [InlineData(typeof(LowOrderBlurMode), 0x39123456)]
        [InlineData(typeof(LowRestorePaletteMode), 0x39ABCDEF)]
        [InlineData(typeof(HighBlurMode), 0x39123456)]
        [InlineData(typeof(HighRestorePaletteMode), 0x39ABCDEF)]
        public void EachModeCarriesIntensityThroughATransformAndSetsAlphaOnVisiblePixelsOnly(Type mode, int echo)
        {
            IAlphaHandler handler = (IAlphaHandler)Activator.CreateInstance(mode);
            // The first pixel is intensity 9 at alpha 8. The blur modes must keep its colour
            // 0x123456, and the restore modes must take 0xABCDEF from Palette[9].
            int[] image = { unchecked((int)0x89123456), 0x00FFFFFF };

            handler.Before(image, 0);
            handler.After(image, 3, Palette, 0);

            Assert.Equal(new[] { echo, 0x00FFFFFF }, image);
        }

        [Fact]
        public void SetAlphaAndShiftAlphaKeepOnlyTheLowNibbleOfAlpha()
        {
            int[] image = { 0x07000000, 0x02000000 };
            AlphaHandlerCommon.SetAlpha(image, 0x1C, 2);
            Assert.Equal(new[] { unchecked((int)0xC7000000), 0x02000000 }, image);

            image = new[] { unchecked((int)0xB3000000), 0x23000000 };
            // The expected value moves the old alpha B into bits 24-27 and puts 6, the low nibble
            // of 0x16, on top.
            AlphaHandlerCommon.ShiftAlpha(image, 0x16, 2);
            Assert.Equal(new[] { 0x6B000000, 0x23000000 }, image);
        }
    }
}
