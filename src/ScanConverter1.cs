/*
 * Converts one radar spoke into pixels of a square 32-bit canvas, using a precomputed path table
 * so no trigonometry runs per spoke. Init must run first to supply the shared settings and the
 * peak buffer controller. Draw then fills the buffer through the controller's Merge and reads it
 * back through Sample for each pixel on the spoke's path. The table covers one quarter turn, and
 * each quarter of the azimuth range rotates or mirrors its coordinates. Each written pixel keeps
 * its palette index in bits 24-27 and its alpha in bits 28-31, and trails mode reads the index
 * back to decay old echoes.
 */
using System;
using Torrimex.Navsuite.SharedLocalModules;

namespace Torrimex.Navsuite.PPI
{
    /// <summary>
    /// Scan converter that walks a stored pixel path for each spoke and writes palette colours
    /// straight into unmanaged image memory.
    /// </summary>
    public class ScanConverter1 : IScanConverter
    {
        /// <summary>
        /// Shared with the caller, so changes to azimuth, zoom, palette or trail settings show on
        /// the next Draw call; Draw copies most of them into locals once per spoke.
        /// </summary>
        PPISettings _Settings;
        private PeakBufferController _PeakBufferController;

        #region IScanConverter Members

        /// <summary>
        /// Must be called before Draw; until then both fields are null and Draw fails on its first
        /// access to the settings.
        /// </summary>
        public void Init(PPISettings settings, PeakBufferController peakBufferController)
        {
            _Settings = settings;
            _PeakBufferController = peakBufferController;
        }

        /// <summary>
        /// image must point to at least ImageSize*ImageSize ints in row-major order, and buffer is
        /// the scratch area the peak controller fills and samples. Returns 1 when the echo area is
        /// too small and nothing is drawn, otherwise 0.
        /// </summary>
        public unsafe int Draw(ISpoke spoke, int* image, byte* buffer)
        {
            // Azimuth is halved to get the spoke index; the switch below splits it into bands of
            // 512, one per quarter turn.
            int spoke_number = _Settings.Azimuth >> 1;

            #region These should be a properties
            //commit there changes back to local variables
            int Alpha = _Settings.Alpha << 28;

            // The canvas is square, so width and height share one size.
            short CanvasSize = _Settings.ImageSize;
            int XSize;
            int YSize;

            XSize = YSize = CanvasSize;

            // Total pixel count, used as a second guard on the linear pixel index.
            int StretchedCanvasSize = XSize * YSize;

            // Five values per spoke within a quarter turn: x and y start offsets, the starting
            // sample index, the number of steps and the offset of the step data in Data.
            int[,] Header = LookUpTable.Header;
            // Largest radius the table supports, used to cap the drawn radius.
            int maximum_range = LookUpTable.MetaData.m_max_radius;
            // Three signed byte deltas per step: the first and second move the two screen axes,
            // the third moves the sample index.
            byte[] Data = LookUpTable.Data;

            // Radius in pixels for the spoke's range at the current zoom, truncated toward zero.
            // For example Zoom 2, Resolution 0.25 and Range 1000 give 2*0.25*1000/1000 = 500.
            int number_of_dots = (int)(_Settings.Zoom * _Settings.Resolution * spoke.Range / 1000.0); // NM2006-983: Floating point conversion in ppi for 50kw radar.
            // Capped at the table maximum: with 500 and a maximum of 400 the radius is 400, and an
            // EraserWidth of 20 then gives an EchoLimit of 380.
            int max_radius = Math.Min(number_of_dots, maximum_range);

            //MA2007-737
            bool TrailsEnabled = _Settings.TrailsEnabled;
            //Calculate the limit for echoes
            int EchoLimit = max_radius - _Settings.EraserWidth;

            //MA2007-737, the width of the eraser is too large.  
            //The manual states that the ring of the eraser should be 0.6 nautical mile wide.
            if (EchoLimit < 10) return 1;
            #endregion

            //Calculate the radar return profile data.
            _PeakBufferController.Merge(spoke, number_of_dots, EchoLimit, buffer);

            //MA2007-737, prepare for the decay calculation
            int decay_upper_thresh = _Settings.DecayUpperThreshold;
            int decay_lower_thresh = _Settings.DecayLowerThreshold;
            int decay_cycle = _Settings.DecayCycle;
            // Copied once per spoke, so every pixel of this spoke makes the same decay-or-hold
            // decision.
            int decay_counter = _Settings.DecayCounter;
            int step = _Settings.DecayStep;
            // Highest palette index that stays fully transparent; -1 means every index gets the
            // alpha bits.
            int max_transparent = _Settings.MaxTransparent;

            //replaced the if/else if with a switch - there is a bound check in release mode, 
            // and for some weird reason this reduces the checks from 4 to 1 per spoke.
            switch (spoke_number >> 9)
            {
                #region 0 <= spoke_number < 512
                // First quarter: x offsets and steps are added and y ones subtracted, because
                // screen rows grow downward.
                case 0:
                    {
                        int spoke_num = spoke_number;
                        int WorkingVesselX = _Settings.VesselX;
                        // This quarter starts one row above the vessel pixel.
                        int WorkingVesselY = _Settings.VesselY - 1;

                        int alpha_xx = Header[spoke_num, 0];
                        int alpha_yy = Header[spoke_num, 1];
                        int strt_xx = Header[spoke_num, 2];
                        int num_dots = Header[spoke_num, 3];
                        int pixel_position = Header[spoke_num, 4];

                        int xx = WorkingVesselX + alpha_xx;
                        int yy = WorkingVesselY - alpha_yy;
                        int xx_yy = strt_xx;

                        int j = num_dots;

                        // Walks num_dots steps; each pass handles the current pixel and then moves
                        // to the next one.
                        while (j-- > 0)
                        {
                            // Points off the canvas are skipped but the path still advances, so a
                            // spoke from a vessel near the edge is clipped rather than cut short.
                            if (xx >= 0 && xx < XSize && yy >= 0 && yy < YSize)
                            {
                                int pen = yy * CanvasSize + xx;

                                if (pen >= 0 && pen < StretchedCanvasSize)
                                {
                                    // Past the echo limit the pixel is cleared to zero, which
                                    // blanks the band between EchoLimit and the spoke radius.
                                    if (xx_yy > EchoLimit)
                                    {
                                        image[pen] = 0x00000000;
                                    }
                                    else
                                    {
                                        // Palette index for this radius, read from the buffer
                                        // filled by Merge; it indexes the 16-entry Colrs array, so
                                        // it must lie in 0..15.
                                        int where = _PeakBufferController.Sample(buffer, xx_yy);
        
                                        if (TrailsEnabled)
                                        {
                                            // Previous palette index of this pixel from bits
                                            // 24-27; the mask removes the alpha nibble and any
                                            // sign bits left by the arithmetic shift.
                                            int old_peak = (image[ pen] >> 24) & 0x0000000F;
                                            // Only a weaker new echo is altered; an equal or
                                            // stronger one simply overwrites the old value.
                                            if (where < old_peak)
                                            {
                                                // Old echoes above the upper threshold are held at
                                                // it: with upper 10, an old 12 and a new 3 give 10.
                                                // Between the thresholds the old value drops by step
                                                // only once the counter has reached the cycle: with
                                                // lower 2 and step 1, an old 6 and a new 3 give 5,
                                                // or 6 before the cycle is reached. At or below the
                                                // lower threshold the new value wins.
                                                if (old_peak > decay_upper_thresh)
                                                {
                                                    if (where < decay_upper_thresh)
                                                        where = decay_upper_thresh;
                                                }
                                                else if (old_peak > decay_lower_thresh)
                                                {
                                                    where = Math.Max(where, old_peak - (decay_counter >= decay_cycle ? step : 0));
                                                }
                                            }
                                        }

                                        //MA200-737 end


                                        int result = _Settings.Colrs[where];
                                        // Indexes above the transparent range get the alpha nibble
                                        // in bits 28-31; lower ones keep alpha zero.
                                        if (where > max_transparent)
                                        {
                                            result |= Alpha;
                                        }

                                        // The index that SetPalette put in bits 24-27 is what the
                                        // trails check reads back the next time this pixel is
                                        // drawn.
                                        image[pen] = result;
                                    }
                                }
                            }

                            // Advance to the next pixel: the signed deltas move x, y and the
                            // sample index together, three bytes per step.
                            xx += (sbyte)Data[pixel_position++];
                            yy -= (sbyte)Data[pixel_position++];
                            xx_yy += (sbyte)Data[pixel_position++];
                        }

                        break;
                    }
                #endregion

                #region 512 <= spoke_number < 1024
                // Second quarter: the same table turned a quarter turn, with the x and y start
                // offsets swapped.
                case 1:
                    {
                        int spoke_num = spoke_number - 512;
                        int WorkingVesselX = _Settings.VesselX;
                        // No origin offset here, unlike the other three quarters.
                        int WorkingVesselY = _Settings.VesselY;

                        int alpha_xx = Header[spoke_num, 0];
                        int alpha_yy = Header[spoke_num, 1];
                        int strt_xx = Header[spoke_num, 2];
                        int num_dots = Header[spoke_num, 3];
                        int pixel_position = Header[spoke_num, 4];

                        int xx = WorkingVesselX + alpha_yy;
                        int yy = WorkingVesselY + alpha_xx;
                        int xx_yy = strt_xx;

                        int j = num_dots;

                        while (j-- > 0)
                        {
                            if (xx >= 0 && xx < XSize && yy >= 0 && yy < YSize)
                            {
                                // Same clipping, clearing, trails and colour steps as the first
                                // quarter.
                                int pen = yy * CanvasSize + xx;

                                if (pen >= 0 && pen < StretchedCanvasSize)
                                {
                                    if (xx_yy > EchoLimit)
                                    {
                                        image[pen] = 0x00000000; //set as black template
                                    }
                                    else
                                    {
                                        int where = _PeakBufferController.Sample(buffer, xx_yy);

                                        if (TrailsEnabled)
                                        {
                                            int old_peak = (image[pen] >> 24) & 0x0000000F;
                                            if (where < old_peak)
                                            {
                                                if (old_peak > decay_upper_thresh)
                                                {
                                                    if (where < decay_upper_thresh)
                                                        where = decay_upper_thresh;
                                                }
                                                else if (old_peak > decay_lower_thresh)
                                                {
                                                    where = Math.Max(where, old_peak - (decay_counter >= decay_cycle ? step : 0));
                                                }
                                            }
                                        }
                                        //MA200-737 end

                                        int result = _Settings.Colrs[where];
                                        if (where > max_transparent)
                                        {
                                            result |= Alpha;
                                        }
                                        image[pen] = result;
                                    }
                                }
                            }

                            // Turned step: the first delta is added to y and the second to x.
                            yy += (sbyte)Data[pixel_position++];
                            xx += (sbyte)Data[pixel_position++];
                            xx_yy += (sbyte)Data[pixel_position++];
                        }

                        break;
                    }
                #endregion

                #region 1024 <= spoke_number < 1536
                // Third quarter: offsets are subtracted from x and added to y, a half turn of the
                // first quarter's mapping.
                case 2:
                    {
                        int spoke_num = spoke_number - 1024;
                        // This quarter starts one column left of the vessel pixel.
                        int WorkingVesselX = _Settings.VesselX - 1;
                        int WorkingVesselY = _Settings.VesselY;

                        int alpha_xx = Header[spoke_num, 0];
                        int alpha_yy = Header[spoke_num, 1];
                        int strt_xx = Header[spoke_num, 2];
                        int num_dots = Header[spoke_num, 3];
                        int pixel_position = Header[spoke_num, 4];

                        int xx = WorkingVesselX - alpha_xx;
                        int yy = WorkingVesselY + alpha_yy;
                        int xx_yy = strt_xx;

                        int j = num_dots;
                        while (j-- > 0)
                        {
                            if (xx >= 0 && xx < XSize && yy >= 0 && yy < YSize)
                            {
                                int pen = yy * CanvasSize + xx;
                                if (pen >= 0 && pen < StretchedCanvasSize)
                                {
                                    if (xx_yy > EchoLimit)
                                    {
                                        image[pen] = 0x00000000; //set as black template
                                    }
                                    else
                                    {
                                        // Sampling, trails and colour handling match the first
                                        // quarter exactly.
                                        int where = _PeakBufferController.Sample(buffer, xx_yy);

                                        if (TrailsEnabled)
                                        {
                                            int old_peak = (image[pen] >> 24) & 0x0000000F;
                                            if (where < old_peak)
                                            {
                                                if (old_peak > decay_upper_thresh)
                                                {
                                                    if (where < decay_upper_thresh)
                                                        where = decay_upper_thresh;
                                                }
                                                else if (old_peak > decay_lower_thresh)
                                                {
                                                    where = Math.Max(where, old_peak - (decay_counter >= decay_cycle ? step : 0));
                                                }
                                            }
                                        }
                                        //MA200-737 end


                                        int result = _Settings.Colrs[where];
                                        if (where > max_transparent)
                                        {
                                            result |= Alpha;
                                        }

                                        image[pen] = result;
                                    }
                                }
                            }
                            // Half turn of the first quarter's step: the first delta is subtracted
                            // from x and the second added to y.
                            xx -= (sbyte)Data[pixel_position++];
                            yy += (sbyte)Data[pixel_position++];
                            xx_yy += (sbyte)Data[pixel_position++];
                        }
                        break;
                    }
                #endregion

                #region 1536 <= spoke_number
                // Last quarter, reached by every index from 1536 up: the second quarter's mapping
                // turned a half turn, with both offsets subtracted.
                default:
                    {
                        // Row in Header; spoke 1600, for example, uses row 64.
                        int spoke_num = spoke_number - 1536;
                        int WorkingVesselX = _Settings.VesselX - 1;
                        // This quarter starts one pixel up and one pixel left of the vessel.
                        int WorkingVesselY = _Settings.VesselY - 1;

                        int alpha_xx = Header[spoke_num, 0];
                        int alpha_yy = Header[spoke_num, 1];
                        int strt_xx = Header[spoke_num, 2];
                        int num_dots = Header[spoke_num, 3];
                        int pixel_position = Header[spoke_num, 4];

                        int xx = WorkingVesselX - alpha_yy;
                        int yy = WorkingVesselY - alpha_xx;
                        int xx_yy = strt_xx;

                        int j = num_dots;
                        while (j-- > 0)
                        {
                            if (xx >= 0 && xx < XSize && yy >= 0 && yy < YSize)
                            {
                                int pen = yy * CanvasSize + xx;

                                if (pen >= 0 && pen < StretchedCanvasSize)
                                {
                                    if (xx_yy > EchoLimit)
                                    {
                                        image[pen] = 0x00000000; //set as black template
                                    }
                                    else
                                    {
                                        int where = _PeakBufferController.Sample(buffer, xx_yy);

                                        if (TrailsEnabled)
                                        {
                                            int old_peak = (image[pen] >> 24) & 0x0000000F;
                                            if (where < old_peak)
                                            {
                                                if (old_peak > decay_upper_thresh)
                                                {
                                                    if (where < decay_upper_thresh)
                                                        where = decay_upper_thresh;
                                                }
                                                else if (old_peak > decay_lower_thresh)
                                                {
                                                    where = Math.Max(where, old_peak - (decay_counter >= decay_cycle ? step : 0));
                                                }
                                            }
                                        }
                                        //MA200-737 end

                                        int result = _Settings.Colrs[where];
                                        if (where > max_transparent)
                                        {
                                            result |= Alpha;
                                        }
                                        image[pen] = result;
                                    }
                                }
                            }

                            // The first delta is subtracted from y and the second from x.
                            yy -= (sbyte)Data[pixel_position++];
                            xx -= (sbyte)Data[pixel_position++];
                            xx_yy += (sbyte)Data[pixel_position++];
                        }
                        break;
                    }
                #endregion
            }
            //MA2007-737, this has to checked after the scanconverter
            //if there is any change
            if (decay_counter > decay_cycle)
            {
                // The counter is reset only when it exceeds the cycle; this method never increases
                // it, and the check uses the copy taken before drawing.
                _Settings.DecayCounter = 0;
            }


            // 0 signals that the spoke was merged and drawn.
            return (0);
        }
        #endregion
    }

}
