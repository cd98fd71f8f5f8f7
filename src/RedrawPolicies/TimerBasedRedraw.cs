using System;
using System.Windows.Forms;

namespace Torrimex.Navsuite.PPI.RedrawPolicies
{
    /// <summary>
    /// Redraw when the timer expires.
    /// </summary>
    public class TimerBasedRedraw : IRedrawPolicy, IDisposable
    {
        #region Fields

        bool _Disposed;
        UICanvas.Canvas _Canvas;
        System.Windows.Forms.Timer _Timer;

        #endregion

        #region Constructors

        public TimerBasedRedraw()
        {
            Init();
        }

        /// <summary>
        /// Initialise default member fields
        /// </summary>
        private void Init()
        {
            // The Windows Forms timer raises Tick on the UI thread, so Redraw runs on the thread
            // that owns the canvas.
            _Timer = new System.Windows.Forms.Timer();
            _Timer.Tick+=new EventHandler(_Timer_Tick);
            // A timer made again after Dispose must be released by the next Dispose.
            _Disposed = false;
        }

        #endregion

        #region Timer Related Stuff

        void _Timer_Tick(object sender, EventArgs e)
        {
            // _Canvas must be set before the timer is enabled, or this tick calls Redraw on null.
            _Canvas.Redraw();
        }

        #endregion

        #region IRedrawPolicy Members

        public double Parameter
        {
            // Parameter is the timer interval in milliseconds. Setting it to a non-positive value
            // makes the Windows Forms Timer throw.
            get{ return _Timer.Interval;}
            set{ _Timer.Interval = (int)value;}
        }

        public UICanvas.Canvas Canvas
        {
            set { _Canvas = value;}
        }

        public bool Enabled
        {
            get { return (_Timer != null)?_Timer.Enabled:false;}
            set
            {
                // Enabling after Dispose creates a new timer. The new timer keeps the default
                // interval, not the earlier Parameter value.
                if ( _Timer == null)
                    Init();
                _Timer.Enabled=value;
            }
        }

        /// <summary>
        /// As far as controllers are concerned this policy ignores packet
        /// done notification, but since the responsibility of initiating
        /// the request for a redraw is the controllers, nothing is posted
        /// by this policy here.
        /// </summary>
        /// <param name="numSpokes"></param>
        /// <param name="lastSpokeNum"></param>
        public void Notify(int numSpokes, int lastSpokeNum)
        { }

        public RedrawPolicy Type
        {
            get { return RedrawPolicy.Timer; }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool appCall)
        {
            // The timer is only touched on an explicit Dispose. A finalizer call leaves it alone,
            // because it may already have been finalized.
            if ( !_Disposed )
            {
                if ( appCall )
                {
                    // The timer is stopped before it is released, so no tick is raised while it is
                    // being torn down.
                    _Timer.Stop();
                    _Timer.Dispose();
                    _Timer = null;
                }

                _Disposed = true;
            }
        }

        #endregion
    }
}
