using Torrimex.Navsuite.UICanvas;
using System.Drawing;

namespace Torrimex.Navsuite.PPI
{
    /// <summary>
    /// Storage for configuration settings
    /// </summary>
    public sealed class PPISettings
    {
        public PPISettings()
        {
        }

        /// <summary>
        /// Marker value meaning trails are switched off.
        /// </summary>
        public const byte NoTrails = 255; // NM1312
        
        public short ImageSize;

        internal byte DecayCycle; // NM1312
        internal byte DecayCounter; // NM1312
        internal byte DecayStep;

        internal byte DecayUpperThreshold;
        internal byte DecayLowerThreshold;

        public bool TrailsEnabled = false;

        //screen vessel position relative to top,left in pixels
        internal int VesselX;
        internal int VesselY;

        public int Azimuth;

        //radius increase in multiples of 2 sq. pixles
        public byte PixelExpansion;

        public int ZeroRangeMm;

        //resolution in pixels/mm
        public double Resolution;

        //Zoom = x2 gives 100Nm range on a 50Nm system_font 
        public double Zoom = 1.0;

        //distance in pixels from true vessel position to eraser
        public int EraserWidth;

        /// <summary>
        /// Restarts the decay counter so a new trail setting takes effect from a fresh cycle;
        /// hiThresh should be above loThresh for the hold band to exist.
        /// </summary>
        public void SetTrails(byte cycle, byte step, byte loThresh, byte hiThresh)
        {
            DecayCounter = 0; // NM1312
            DecayCycle = cycle; // NM1312
            DecayStep = step;
            
            DecayLowerThreshold = loThresh;
            DecayUpperThreshold = hiThresh;
        }

        public Point BitmapVesselPosition
        {
            get { return new Point(VesselX, VesselY); }
            set { VesselX = value.X; VesselY = value.Y; }
        }

        byte _Alpha = 0x8; // NM1396

        public byte Alpha
        {
            get { return _Alpha; }
            set { _Alpha = value; }
        }

        internal int MaxTransparent;

        internal int[] Colrs;
        /// <summary>
        /// MaxTransparent is the index just before the first non-zero colour; if all colours are
        /// zero it stays -1 and every index gets alpha.
        /// </summary>
        public void SetPalette(int[] colrs)
        {
            MaxTransparent = -1;
            // Fixed at 16 entries to match the four-bit index stored in each pixel; a palette
            // longer than 16 throws.
            Colrs = new int[16];
            for (int i = 0; i < colrs.Length; i++)
            {
                int c = colrs[i];
                if ((MaxTransparent == -1) && (c != 0))
                {
                    MaxTransparent = i - 1;
                }
                // Bits 24-27 carry the palette index so the scan converter can read back the
                // previous strength; the low 24 bits keep the RGB and the index must stay below 16
                // to fit.
                Colrs[i] = (c & 0xFFFFFF) | (i << 24); // NM1396
            }
        }
    }
}
