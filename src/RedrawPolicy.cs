/*
 * Redraw policy kinds; the RedrawPolicy setter maps each one to a policy class.
 */
using System.Reflection;

namespace Torrimex.Navsuite.PPI
{
	[Obfuscation (Feature="renaming")]
	public enum RedrawPolicy
	{
		None,
		Timer,
		Packet,
		Sector
	}
}
