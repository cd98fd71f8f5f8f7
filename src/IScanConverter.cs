/*
 * Draws one spoke into the pinned image and peak buffers after Init supplies the settings.
 */
using Torrimex.Navsuite.SharedLocalModules;

namespace Torrimex.Navsuite.PPI
{
	public interface IScanConverter
    {
		void Init(PPISettings settings, PeakBufferController peaks);
		unsafe int Draw(ISpoke spoke, int* image, byte* buffer);
    }
}
