/*
 * Keeps weight trends for each channel and splits them into runs that can be drawn. TrendStore
 * holds one TrendHistory for each of eight channels. AddFrame feeds it from realtime blocks, and
 * AddGap adds a marker when the link drops. Each history trims itself to the last ten minutes and
 * to at most 1200 points. TrendSegments.Build walks a list of points and breaks it at invalid
 * points or at time steps larger than the allowed gap.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LANSARIA.Core;

public sealed record TrendPoint(DateTimeOffset Time, int NetRaw, int GrossRaw, bool Valid);

/// <summary>固定时间窗口趋势缓冲。</summary>
public sealed class TrendHistory
{
    public const int MaxPoints = 1200;
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(10);
    private readonly List<TrendPoint> _points = [];

    public IReadOnlyList<TrendPoint> Points => _points;
    public int Count => _points.Count;

    public void Add(DateTimeOffset time, int netRaw, int grossRaw, bool valid)
    {
        _points.Add(new TrendPoint(time, netRaw, grossRaw, valid));
        var start = time - Window;
        var removeFrom = 0;
        // Trimming is measured from the new point's time, so points must arrive in time order.
        // Example: with 1201 points, the oldest is removed for the count cap, then any points
        // older than ten minutes before the new time. Trimming stops at the first point that is
        // both recent and within the cap.
        while (removeFrom < _points.Count && (_points.Count - removeFrom > MaxPoints || _points[removeFrom].Time < start))
            removeFrom++;
        if (removeFrom > 0) _points.RemoveRange(0, removeFrom);
    }

    public void Clear() => _points.Clear();
}

/// <summary>8 个称量通道的独立历史；断链时以 AddGap 记录缺口。</summary>
public sealed class TrendStore
{
    public const int ChannelCount = 8;
    private readonly TrendHistory[] _channels = Enumerable.Range(0, ChannelCount).Select(_ => new TrendHistory()).ToArray();
    public TrendHistory this[int channel] => _channels[channel];

    public void AddFrame(DateTimeOffset time, RealtimeBlock block)
    {
        ArgumentNullException.ThrowIfNull(block);
        // Channels past eight in the block are ignored. Uninstalled channels get no point, so
        // their trend simply pauses instead of showing a gap.
        for (var i = 0; i < ChannelCount && i < block.Channels.Count; i++)
        {
            var channel = block.Channels[i];
            if (channel.Installed) _channels[i].Add(time, channel.NetWeight, channel.GrossWeight, channel.WeightUsable);
        }
    }

    public void AddGap(int channel, DateTimeOffset time)
    {
        // A gap is stored as an invalid zero point, and an out-of-range channel is silently
        // ignored.
        if (channel is >= 0 and < ChannelCount) _channels[channel].Add(time, 0, 0, false);
    }

    public void ClearChannel(int channel)
    {
        if (channel is >= 0 and < ChannelCount) _channels[channel].Clear();
    }

    public void ClearAll()
    {
        foreach (var c in _channels) c.Clear();
    }
}

public static class TrendSegments
{
    public static IReadOnlyList<IReadOnlyList<TrendPoint>> Build(IReadOnlyList<TrendPoint> points, TimeSpan maximumGap)
    {
        ArgumentNullException.ThrowIfNull(points);
        var result = new List<IReadOnlyList<TrendPoint>>();
        var current = new List<TrendPoint>();
        TrendPoint? previous = null;
        foreach (var p in points)
        {
            // Example with a 2 s maximum gap: valid A at 0 s, valid B at 1 s, invalid C, valid D
            // at 3 s. A and B form a segment, C closes it, and D starts a new run.
            if (!p.Valid || previous is null || !previous.Valid || p.Time - previous.Time > maximumGap)
            {
                // Runs with a single point are dropped because they cannot be drawn as a line.
                if (current.Count >= 2) result.Add(current);
                current = [];
                if (p.Valid) current.Add(p);
            }
            else current.Add(p);
            previous = p;
        }
        if (current.Count >= 2) result.Add(current);
        return result;
    }
}
