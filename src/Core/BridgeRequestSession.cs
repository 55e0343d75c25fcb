/*
 * Tracks front-end request ids that are awaiting a reply: each id is registered once and completed
 * once, and the whole set can be discarded at once.
 */
namespace LANSARIA.Core;

/// <summary>
/// 桥接命令只对当前前端上下文有效。每个 id 必须是正数且未配对。
/// </summary>
public sealed class BridgeRequestSession
{
    private readonly HashSet<long> _pending = new();

    /// <summary>待配对命令数。</summary>
    public int PendingCount => _pending.Count;

    /// <summary>登记一条来自当前上下文的命令。id 为正且未占用时成功。</summary>
    public bool Begin(long requestId)
    {
        // Zero and negative ids are refused, and a still-pending id cannot be registered twice; a
        // completed id can be registered again.
        if (requestId <= 0) return false;
        return _pending.Add(requestId);
    }

    public bool IsPending(long requestId) => _pending.Contains(requestId);

    /// <summary>配对成功；只有仍对应当前待办的 id 才能成功。</summary>
    public bool TryComplete(long requestId) => _pending.Remove(requestId);

    /// <summary>
    /// 整体作废。返回被作废的命令数。
    /// </summary>
    public int InvalidateAll()
    {
        int dropped = _pending.Count;
        _pending.Clear();
        return dropped;
    }
}
