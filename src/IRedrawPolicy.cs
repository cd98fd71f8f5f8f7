/*
 * Redraw policy told of each spoke batch, holding a canvas, a parameter and an enabled flag.
 */
using Torrimex.Navsuite.UICanvas;

namespace Torrimex.Navsuite.PPI
{
	public interface IRedrawPolicy
    {
        Canvas Canvas { set; }
        double Parameter { get; set; }
        void Notify(int numSpokes, int lastSpokeNum);
        bool Enabled { set; get; }
        RedrawPolicy Type { get; }
    }
}
