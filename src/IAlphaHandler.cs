/*
 * Hooks the controller calls before and after each image buffer transform.
 */
namespace Torrimex.Navsuite.PPI
{
	public interface IAlphaHandler
	{
		void Before(int[] imageBuffer, int maxTransparent);
		void After(int[] imageBuffer, byte alpha16, int[] palette, int maxTransparent);
	}
}
