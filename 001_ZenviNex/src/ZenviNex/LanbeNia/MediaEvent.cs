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
		AllocateMemoryError,
		OpenInputError,
		FindCodecError,
		NoStreamsError,
		OtherFFmpegError,
		GraphicsDeviceError,
	}

	public delegate void MediaEventHandler(object sender, MediaEvent.Type type, MediaError error);
}
