/*
 * Sample layouts. Unknown is -1, so Unsigned8 is 0 and Count equals 10, the number of real
 * formats.
 */
namespace ZenviNex.LanbeNia
{
    public enum SampleFormat
	{
        Unknown = -1,
        Unsigned8,
        Signed16,
        Signed32,
        Float,
        Double,
        Unsigned8_Planar,
        Signed16_Planar,
        Signed32_Planar,
        Float_Planar,
        Double_Planar,
        Count,
    }
}
