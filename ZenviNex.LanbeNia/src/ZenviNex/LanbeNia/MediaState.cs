using System.ComponentModel.Composition;

namespace ZenviNex.LanbeNia
{
	/// <summary>
	/// Closed is zero, so a default-initialized state reads as Closed.
	/// </summary>
	public enum MediaState
	{
		// Closed
		Closed = 0,

		// Preloading
		PreloadingToMemory,

		// Opening
		Opening,

		// Error
		Error,

		// Playing/Paused
		Paused,
		Playing,
		Stopped,
	}
}
