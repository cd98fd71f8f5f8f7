/*
 * Triggers a canvas redraw once the spoke number has moved more than a sector's worth of spokes
 * since the last redraw, on a 4096-spoke circle.
 */
using System;

namespace Torrimex.Navsuite.PPI.RedrawPolicies
{
    public class SectorRedraw : IRedrawPolicy
    {
        private UICanvas.Canvas _Canvas;

        private bool _Enabled;

        private int _SpokesPerSector;

        private int _LastSpokeNumber;

        public SectorRedraw()
        {
        }

        public UICanvas.Canvas Canvas
        {
            set { _Canvas = value; }
        }

        public double Parameter
        {
            get
            {
                // Integer division: with 256 spokes per sector this returns 16.
                return 4096 / _SpokesPerSector;
            }
            set
            {
                // Value is the number of sectors: 16 gives 4096 / 16 = 256 spokes per sector.
                _SpokesPerSector = Convert.ToInt32(4096.0 / value);
            }
        }

        public void Notify(int numSpokes, int spokeNumber)
        {
            // The mask wraps the difference modulo 4096: last 4000, spoke 200 gives 296, which is
            // above 256, so it redraws. Canvas must be set before this runs while enabled.
            if (_Enabled && ((spokeNumber - _LastSpokeNumber + 4096) & 0x0fff) > _SpokesPerSector)
            {
                _Canvas.Redraw();
                _LastSpokeNumber = spokeNumber;
            }
        }

        public bool Enabled
        {
            get
            {
                return _Enabled;
            }
            set
            {
                _Enabled = value;
            }
        }

        public RedrawPolicy Type
        {
            get
            {
                return RedrawPolicy.Sector;
            }
        }
    }
}
