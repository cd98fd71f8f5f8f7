using System;
using Torrimex.Navsuite.SharedLocalModules;
using Torrimex.Toolkit.SettingsPanel;
using System.Reflection;

namespace Torrimex.Navsuite.PPI
{
    /// <summary>
    /// Holds a copy of one spoke buffer plus state for merging spokes into it. The buffer is
    /// treated as two halves: the low half takes new pixels, and Sample moves read pixels into the
    /// half starting at _Offset.
    /// </summary>
    unsafe public class PeakBufferController
    {
        #region Fields

        // Buffer size should be double the destinationSize.
        private byte[] _Saved;
        /// <summary>
        /// Index of the pixel last returned by Sample. Sample moves it to the other half and zeroes
        /// it when the next, different index is read.
        /// </summary>
        private int _R;

        private int _TSRange;
        private int _TSThreshold = 15;
        private bool _TSEnabled;
        private int _TSSize = 1;

        private int _Offset;

        private int _HalfSize;

        #endregion

        #region Constructors

        public PeakBufferController(int size)
        {
            _Saved = new byte[size];
            // For a size of 1024, _HalfSize is 512. Expanded spokes then keep earlier pixels at
            // index r + 512.
            _HalfSize = size >> 1;
        }

        #endregion

        #region Properties

        public int Length
        {
            get { return _Saved.Length; }
        }

        #endregion

        /// <summary>
        /// Clear all buffers to zero.
        /// </summary>
        public void Clear()
        {
            // _R is reset as well, so the next Sample does not move a stale pixel.
            Array.Clear(_Saved, 0, _Saved.Length);
            _R = 0;
        }

        /// <summary>
        /// Copy the given buffer into ours.
        /// </summary>
        /// <param name="buffer">Source buffer.</param>
        public void Save(byte* buffer)
        {
            // Copies exactly Length bytes. The pointer given must have at least that many bytes
            // available.
            int count = _Saved.Length;
            fixed ( byte* b = _Saved )
            {
                byte* x = b;
                while ( count-- > 0 )
                    *x++ = *buffer++;
            }
        }

        /// <summary>
        /// Copy our buffer to the one given.
        /// </summary>
        /// <param name="buffer">Destination buffer.</param>
        public void Restore(byte* buffer)
        {
            int count = _Saved.Length;
            fixed ( byte* b = _Saved )
            {
                byte* x = b;
                while ( count-- > 0 )
                    *buffer++ = *x++;
            }
        }

        #region Peak Buffer Controller Stuff

        [Setting]
        [Obfuscation(Feature="renaming")]
        public int MinTargetStretchRange
        {
            get { return _TSRange; }
            set { _TSRange = value; }
        }

        [Obfuscation(Feature="renaming")]
        [Setting]
        public int TargetStretchThreshold
        {
            get { return _TSThreshold; }
            set { _TSThreshold = value; }
        }

        [Obfuscation(Feature="renaming")]
        [Setting]
        public int TargetStretchSize
        {
            get { return _TSSize; }
            set { _TSSize = value; }
        }

        [Obfuscation(Feature="renaming")]
        [Setting]
        public bool TargetStretchEnabled
        {
            get { return _TSEnabled; }
            set { _TSEnabled = value; }
        }

        #endregion

        /// <summary>
        /// Take a spoke and attempt to merge it into the given buffer performing
        /// the required scaling.
        /// </summary>
        /// <param name="spoke">Spokes to iterate over to reduce.</param>
        /// <param name="destSize">Span size to fit the peaks into.</param>
        /// <param name="buffer">Buffer to save results to.</param>
        public void Merge(ISpoke spoke, int destSize, int max, byte* buffer)
        {
            // Resetting _R here stops the first Sample after a merge from moving a pixel left over
            // from the previous spoke.
            _R = 0;

            // Compress keeps the strongest of each group of samples. Expand repeats samples to
            // fill the width. Only expanded data uses the upper half for saved pixels.
            if ( spoke.NumSamples > destSize )
            {
                Compress(spoke, destSize, max, buffer);
                _Offset = 0;
            }
            else
            {
                Expand(spoke, destSize, max, buffer);
                _Offset = _HalfSize;
            }
        }

        /// <summary>
        /// Fetch a sample with the behaviour of the buffer (fasty/clear).
        /// </summary>
        /// <param name="r">Range to fetch (unscaled, pixel number).</param>
        /// <returns>The requested pixel.</returns>
        public byte Sample(byte* buffer, int r)
        {
            byte pixel = buffer[r];

            // Zero means no return here yet, so the value saved earlier in the other half is used.
            if ( pixel == 0 )
                pixel = buffer[_Offset + r];

            // When the read index changes, the previous pixel is moved to the saved half and
            // cleared from the live half. Because of this, each pixel is taken out only once per
            // merge.
            if ( _R != r )
            {
                buffer[_Offset + _R] = buffer[_R];
                buffer[_R] = 0;
                _R = r;
            }

            return pixel;
        }

        #region Utility Methods

        /// <summary>
        /// Peak compression algorithm.
        /// </summary>
        /// <param name="spoke">Spoke to be compacted.</param>
        /// <param name="newSize">New size must be less than the old one.</param>
        /// <param name="buffer">Buffer pointer to receive with at least double bounds.</param>
        unsafe void Compress(ISpoke spoke, int newSize, int max,
            byte* buffer)
        {
            int oldSize = spoke.NumSamples;
            int s = 0;
            int a = 0;
            byte pixel;
            byte peak;
            // Stretching starts at the threshold, so only returns above it start a new stretch.
            byte stretch = (byte)_TSThreshold;
            int count = 0;
            bool stretching = false;

            for ( int r = 0; r < max; r++ )
            {
                peak = 0;
                int x;
                // This is a Bresenham-style accumulator. With oldSize 1000 and newSize 400, each
                // output pixel reads 2 or 3 samples. Over the spoke they average 2.5.
                do
                {
                    pixel = (byte)spoke.Sample(s++);
                    if ( pixel > peak )
                        peak = pixel;
                    x = a + newSize;
                    a = x;
                } while ( x < oldSize );
                // The remainder left in the accumulator carries into the next output pixel, so
                // rounding does not build up.
                a -= oldSize;

                if ( stretching )
                    Stretch(buffer, r, peak, ref stretch, ref count);
                else
                {
                    // Stretching starts on the pixel after the first one at or beyond _TSRange.
                    // The pixel at that range is still merged normally.
                    if ( _TSEnabled && r >= _TSRange )
                        stretching = true;

                    // Merging keeps the larger value, so a stronger return already in the buffer
                    // is never overwritten by a weaker one.
                    if ( peak > buffer[r] )
                        buffer[r] = peak;
                }
            }

            // Pixels beyond max are zeroed up to Length, not up to newSize, so nothing stale stays
            // past the visible range.
            if ( newSize > max )
            {
                int erase = Length - max;
                byte* e = buffer + max;
                while ( erase-- > 0 )
                    *e++ = 0;
            }
        }

        unsafe void Expand(ISpoke spoke, int newSize, int max, byte* buffer)
        {
            int oldSize = spoke.NumSamples;
            int s = 0;
            int a = 0;
            byte pixel;
            byte stretch = (byte)_TSThreshold;
            int count = 0;
            bool stretching = false;

            for ( int r = 0; r < max; r++ )
            {
                // When the accumulator stays below newSize, the same sample is repeated. With
                // oldSize 300 and newSize 600, each sample fills two pixels.
                if ( ( a = a + oldSize ) < newSize )
                    pixel = (byte)spoke.Sample(s);
                else
                {
                    a -= newSize;
                    pixel = (byte)spoke.Sample(s++);
                }

                if ( stretching )
                    Stretch(buffer, r, pixel, ref stretch, ref count);
                else
                {
                    if ( _TSEnabled && r >= _TSRange )
                        stretching = true;

                    if ( pixel > buffer[r] )
                        buffer[r] = pixel;
                }
            }

            if ( newSize > max )
            {
                int erase = Length - max;
                byte* e = buffer + max;
                while ( erase-- > 0 )
                    *e++ = 0;
            }
        }

        /// <summary>
        /// Merg this pixel into the buffer whilst applying any minimum returns
        /// stretching if enabled.
        /// </summary>
        /// <param name="buffer">Buffer to merge into.</param>
        /// <param name="i">Index into the pixel data.</param>
        /// <param name="peak">New value to merge.</param>
        /// <param name="stretch">Coefficient to stretch.</param>
        /// <param name="count">Number of samples to stretch over.</param>
        unsafe void Stretch(byte* buffer, int i, byte peak,
            ref byte stretch, ref int count)
        {
            byte pixel = buffer[i];

            if ( peak > stretch )
            {
                stretch = peak;
                count = _TSSize;
                if ( peak > pixel )
                {
                    buffer[i] = stretch;
                }
            }
            else
            {
                if ( stretch >= pixel )
                {
                    if ( count > 0 )
                    {
                        buffer[i] = stretch;
                        // When the stretch runs out, a return at or above the threshold starts a
                        // new one. Otherwise the level stays, with count at zero.
                        if ( (--count == 0) && (peak >= _TSThreshold) )
                        {
                            stretch = peak;
                            count = _TSSize;
                        }
                    }
                    else
                    {
                        if ( peak >= pixel )
                        {
                            buffer[i] = peak;
                            if ( peak >= _TSThreshold )
                            {
                                stretch = peak;
                                count = _TSSize;
                            }
                        }
                        else
                        {
                            // A weak return below the existing pixel ends the stretch, and the
                            // level drops back to the threshold.
                            stretch = (byte)_TSThreshold;
                        }
                    }
                }
                else
                {
                    //peak < exprev && return < value
                    buffer[i] = pixel;
                    // If count is already zero, the decrement goes negative, and no new stretch
                    // starts from this branch until a stronger peak resets count.
                    if ( ( --count == 0 ) && ( peak >= _TSThreshold ) )
                    {
                        stretch = peak;
                        count = _TSSize;
                    }
                }
            }
        }

        #endregion

        public override string ToString()
        {
            return "PeakBuf";
        }
    }
}
