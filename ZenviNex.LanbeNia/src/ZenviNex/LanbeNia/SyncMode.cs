/*
 * Synchronisation choices, numbered from 0 in the order they are declared.
 */
namespace ZenviNex.LanbeNia
{
    public enum SyncMode
	{
        SyncNone,
        SyncAudioMaster,
        SyncVideoMaster,
        SyncExternalClock,
        SyncExternalClockValue,
        SyncExternalFrameIndexQueue,
    }
}
