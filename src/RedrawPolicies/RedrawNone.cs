/*
 * Fulfils the redraw policy contract with no behaviour: canvas and parameter writes are discarded,
 * Notify does nothing, and the policy reports itself disabled.
 */
using System;

namespace Torrimex.Navsuite.PPI.RedrawPolicies
{
    public class RedrawNone : IRedrawPolicy
    {
        #region IRedrawPolicy Members

        public UICanvas.Canvas Canvas
        {
            set { }
        }

        public double Parameter
        {
            get { return 0; }
            set { }
        }

        public void Notify(int numSpokes, int lastSpokeNum)
        {
            return;
        }


        public bool Enabled
        {
            get{ return false;}
            // Writes are discarded, so this policy can never be switched on.
            set{ }
        }

        public RedrawPolicy Type
        {
            get { return RedrawPolicy.None;}
        }

        #endregion
    }
}
