/*
 * Rewrites the top byte of each 32-bit pixel in an int buffer, which on a little-endian machine is
 * the alpha byte, treating its two nibbles as a 4-bit intensity and a 4-bit alpha. Each method
 * pins the array and walks a byte pointer from offset 3 in steps of 4, so it touches that byte of
 * every element, or the whole element in SetColorsFromIntentsity. LowRestorePaletteMode calls
 * ClearAlpha before an image write and SetColorsFromIntentsity on the low nibble afterwards.
 */
using System.Drawing.Imaging;

namespace Torrimex.Navsuite.PPI.AlphaHandlers
{
    public class AlphaHandlerCommon
    {
        /// <summary>
        /// Keeps the low nibble of each top byte as intensity and puts the low nibble of alpha in
        /// the high nibble, but only where intensity exceeds maxTransparent; other pixels keep a
        /// zero high nibble.
        /// </summary>
        public static unsafe void SetAlpha(int[] imageBuffer, byte alpha, int maxTransparent)
        {
            unchecked
            {
                // Byte compound assignment truncates, so 0x0A becomes 0xA0 and any high nibble of
                // alpha is lost.
                alpha <<= 4;

                fixed (int* imageBufferPointer = imageBuffer)
                {
                    // Advance 3 bytes to get to start of alpha nibble
                    byte* alphaPointer = (byte*)imageBufferPointer + 3;

                    // The length in bytes: stepping i by 4 visits each int exactly once.
                    int imageBufferLength = imageBuffer.Length * 4;
                    int i = 0;

                    while (i < imageBufferLength)
                    {
                        *alphaPointer &= 0x0f;
                        // Example: byte 0x37 is masked to 0x07; with maxTransparent 2 and alpha
                        // 0xA0 it becomes 0xA7.
                        if (*alphaPointer > maxTransparent)
                        {
                            *alphaPointer |= alpha;
                        }
                        alphaPointer += 4;
                        i += 4;
                    }
                }
            }
        }

        /// <summary>
        /// Keeps only the low nibble of each top byte. A null or empty buffer returns at once.
        /// </summary>
        public static unsafe void ClearAlpha(int[] imageBuffer)
        {
            if (imageBuffer == null || imageBuffer.Length == 0)
            {
                return;
            }

            unchecked
            {
                fixed (int* imageBufferPointer = imageBuffer)
                {
                    // Advance 3 bytes to get to start of alpha nibble
                    byte* alphaPointer = (byte*)imageBufferPointer + 3;

                    int imageBufferLength = imageBuffer.Length * 4;
                    int i = 0;

                    while (i < imageBufferLength)
                    {
                        *alphaPointer &= 0x0f;
                        alphaPointer += 4;
                        i += 4;
                    }
                }
            }
        }

        /// <summary>
        /// Moves the intensity from the high nibble to the low nibble. With alpha 255, every pixel
        /// is only shifted, so 0x07 becomes 0x70.
        /// </summary>
        public static unsafe void ShiftAlpha(int[] imageBuffer, byte alpha, int maxTransparent)
        {
            unchecked
            {
                fixed (int* imageBufferPointer = imageBuffer)
                {
                    // Advance 3 bytes to get to start of alpha nibble
                    byte* alphaPointer = (byte*)imageBufferPointer + 3;

                    int imageBufferLength = imageBuffer.Length * 4;

                    if (alpha == 255)
                    {
                        for (int i = 0; i < imageBufferLength; i += 4)
                        {
                            *alphaPointer = (byte)(*alphaPointer << 4);
                            alphaPointer += 4;
                        }
                    }
                    else
                    {
                        // Stored as an int, so the byte cast below drops any bits above bit 7.
                        int alphaNibble = alpha << 4;

                        for (int i = 0; i < imageBufferLength; i += 4)
                        {
                            // Extract existing alpha nibble
                            int currentAlpha = (*alphaPointer >> 4) & 0x0f;

                            // Example: byte 0x50 gives intensity 5; with maxTransparent 2 and
                            // alpha 0x0A the byte becomes 0xA5. Pixels at or below the threshold
                            // are left unchanged.
                            if (currentAlpha > maxTransparent)
                            {
                                *alphaPointer = (byte)(currentAlpha | alphaNibble);
                            }

                            alphaPointer += 4;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces each whole pixel with the palette entry for its intensity nibble, chosen from
        /// the high or low nibble by the high flag. The alpha nibble is ORed into bits 28 to 31.
        /// </summary>
        public static unsafe void SetColorsFromIntentsity(
            int[] imageBuffer, byte alpha, int[] palette, int maxTransparent, bool high)
        {
            unchecked
            {
                fixed (int* imageBufferPointer = imageBuffer)
                {
                    // Advance 3 bytes to get to start of alpha nibble
                    byte* bufferPointer = (byte*)imageBufferPointer + 3;

                    int imageBufferLength = imageBuffer.Length * 4;

                    // Only the low nibble of alpha survives the shift: 0x0A gives 0xA0000000.
                    int alphaNibble = alpha << 28;

                    if (high)
                    {
                        for (int i = 0; i < imageBufferLength; i += 4)
                        {
                            // Extract high nibble
                            int intensity = (*bufferPointer & 0xf0) >> 4;

                            // Steps back to the first byte of the current int, so the whole pixel
                            // is written.
                            int* intPointer = (int*)(bufferPointer - 3);


                            // Intensity is 0 to 15, so palette must have an entry for every
                            // intensity above maxTransparent. Otherwise the pixel becomes white
                            // with a zero top byte.
                            if (intensity > maxTransparent)
                            {
                                *intPointer = palette[intensity] | alphaNibble;
                            }
                            else
                            {
                                // Not sure why we ever hit this but image data seems to return
                                // intensities of 0 sometimes?
                                *intPointer = 0x00ffffff;
                            }

                            bufferPointer += 4;
                        }
                    }
                    else
                    {
                        for (int i = 0; i < imageBufferLength; i += 4)
                        {
                            // Extract low nibble
                            int intensity = *bufferPointer & 0x0f;

                            int* intPointer = (int*)(bufferPointer - 3);

                            if (intensity > maxTransparent)
                            {
                                *intPointer = palette[intensity] | alphaNibble;
                            }
                            else
                            {
                                *intPointer = 0x00ffffff;
                            }

                            bufferPointer += 4;
                        }
                    }
                }
            }
        }
    }
}
