/*
 * Stands in for macOS's CoreMedia: the time value a stream configuration's frame interval is given in.
 */
namespace CoreMedia;

/// <summary>A time as a count of timescale units: new CMTime(1, 30) is a thirtieth of a second.</summary>
public struct CMTime(long value, int timescale)
{
    public long Value = value;
    public int TimeScale = timescale;
}
