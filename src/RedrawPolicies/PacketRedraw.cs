using System;
using Torrimex.Navsuite.PPI;
using Torrimex.Toolkit.SettingsPanel;

namespace Torrimex.Navsuite.PPI.RedrawPolicies
{
    /// <summary>
    /// Redraw whenever the packet done is called.
    /// </summary>
    public class PacketRedraw : IRedrawPolicy
    {
        #region Fields

        // Reference to the canvas object
        Torrimex.Navsuite.UICanvas.Canvas _Canvas;
        bool _Enabled;

        int _Cycle;
        int _Count;

        #endregion

        #region Constructors

        public PacketRedraw()
        { }

        #endregion

        #region IRedrawPolicy Members

        public UICanvas.Canvas Canvas
        {
            set { _Canvas = value; }
        }

        /// <summary>
        /// Per n packet redraw - a packet is a number of spokes
        /// dependent upon radar type.
        /// </summary>
        public double Parameter
        {
            get { return _Cycle + 1; }
            set 
            { 
                // Parameter is stored less one. A value of 1 redraws on every packet, and 3
                // redraws on every third. A value of 0 makes _Cycle -1, which redraws on every
                // packet.
                _Cycle = Convert.ToInt32(value) - 1;
                _Count = 0;
            }
        }

        public void Notify(int numSpokes, int lastSpokeNum)
        {
            if ( _Enabled )
            {
                // _Canvas must have been set before the policy is enabled, or Redraw is called on
                // null.
                if ( _Count >= _Cycle )
                    _Canvas.Redraw();
                // This is my way of wrapping the counter and wasting only
                // a single incrememnt. It saves having a volatile counter
                // overflow.
                if ( ++_Count > _Cycle )
                    _Count = 0;
            }
        }

        public bool Enabled
        {
            get{ return _Enabled;}
            set{ _Enabled = value;}
        }

        public RedrawPolicy Type
        {
            get{ return RedrawPolicy.Packet;}
        }

        #endregion
    }
}
