// Stand-in for the host program's Torrimex.Navsuite.UICanvas module, the chart canvas that shows
// the PPI image: only the members the PPI library and its example call.
using System;
using System.Drawing;
using System.Windows.Forms;
using Torrimex.Navsuite.Geo;

namespace Torrimex.Navsuite.UICanvas
{
    public class Canvas : Control
    {
        private Guid _ID = Guid.NewGuid();
        private CanvasContext _Context;

        public Canvas(Size size)
        {
            Size = size;
            _Context = new CanvasContext(this);
            // Invalidate only reaches a control whose window exists.
            CreateControl();
        }

        public Guid ID
        {
            get { return _ID; }
        }

        public Angle Azimuth { get; set; }

        public void Redraw()
        {
            Invalidate();
        }

        public Point GetCanvasCenter()
        {
            Rectangle r = ClientRectangle;
            return new Point(r.Width / 2, r.Height / 2);
        }

        public CanvasContext GetContext()
        {
            return _Context;
        }
    }

    /// <summary>
    /// Turns positions into device pixels: Centre lands on the canvas centre, north is up, and
    /// PixelsPerDegree (of latitude) is the scale the host sets.
    /// </summary>
    public class CanvasContext
    {
        private Canvas _Canvas;

        public CanvasContext(Canvas canvas)
        {
            _Canvas = canvas;
            PixelsPerDegree = 60;
        }

        public GlobePoint Centre { get; set; }

        public double PixelsPerDegree { get; set; }

        public Point ToDev(GlobePoint position)
        {
            Point c = _Canvas.GetCanvasCenter();
            double east = (position.Longitude - Centre.Longitude) * Math.Cos(Centre.Latitude * Math.PI / 180);
            double north = position.Latitude - Centre.Latitude;
            return new Point(
                c.X + (int)Math.Round(east * PixelsPerDegree),
                c.Y - (int)Math.Round(north * PixelsPerDegree));
        }
    }
}
