/*
 * Whether ProcessSpokes skips or draws a spoke that steps backward in azimuth.
 */
namespace Torrimex.Navsuite.PPI
{
	[System.Reflection.Obfuscation(Feature="renaming")]
	public enum ReverseGapPolicy
	{
		SkipForTrails,
		SkipAlways,
		Continue
	};
}
