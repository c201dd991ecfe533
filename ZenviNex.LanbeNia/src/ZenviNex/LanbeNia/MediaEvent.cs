/*
 * Defines media notifications: error codes, the event kinds nested in MediaEvent, and a handler
 * delegate that passes sender, kind and error together.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel.Composition;

namespace ZenviNex.LanbeNia
{
	/// <summary>
	/// Error codes reported with media events; NoError is zero.
	/// </summary>
	public enum MediaError
	{
		NoError = 0,
		/// <summary>
		/// Unnumbered members count up from zero, so this is 1 and GraphicsDeviceError is 6.
		/// </summary>
		AllocateMemoryError,
		OpenInputError,
		FindCodecError,
		NoStreamsError,
		OtherFFmpegError,
		GraphicsDeviceError,
	}

	public class MediaEvent
	{
		public enum Type
		{
			OpeningStarted,
			Opened,
			OpenFailed,
			Loaded,
			Loaded_Hap,
			Loaded_FFmpeg,
			PlaybackStarted,
			PlaybackResumed,
			PlaybackSuspended,
			PlaybackStopped,
			PlaybackErrorOccured,
			ClosingStarted,
			Closed,
			Disposing,
		}
	}

	public delegate void MediaEventHandler(object sender, MediaEvent.Type type, MediaError error);
}
