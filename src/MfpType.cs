/*
 * Type selector for FormatAll, sent as its int32 ordinal, so order matters.
 */
namespace Ixvera.IFace.Fmvli
{
    public enum MfpType
    {
        Blue,
        Orange,
        Vermilion,
        Iprc800,
        Iprc850,
        Iprc10k
    }
}
