/*
 * Four enums; None is the zero default in PlumeArcEnd and PartsSegment, while RcsMountSide
 * defaults to Left.
 */
namespace GarleZa.UI;

internal enum RingPreset
{
    SaturnLike,
    FaintDusty,
    IcyBright,
    NarrowRinglets
}

internal enum PlumeArcEnd
{
    None,
    Low,
    High
}

internal enum RcsMountSide
{
    Left,
    Right,
    None,
    Authored
}

internal enum PartsSegment
{
    None,
    All,
    Below,
    Moving,
    Above
}
