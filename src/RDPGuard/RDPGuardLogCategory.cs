/*
 * Log severities as single-bit flags, so values can be OR-ed into a mask.
 */
using System;

namespace TorriTra.RDPGuard
{
	[Flags]
	public enum RDPGuardLogCategory
	{
		Debug = 1,
		Info = 2,
		Warning = 4,
		Error = 8,
		Critical = 16
	}
}
