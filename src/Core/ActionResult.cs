/*
 * Outcome of one channel action, with its status sequence and device error code.
 */
namespace LANSARIA.Core;

/// <summary>单字动作的结果。</summary>
public sealed record ActionResult(
    int Channel,
    ChannelAction Action,
    bool Acknowledged,
    ushort Sequence,
    ushort ErrorCode,
    bool AutoSaved = false,
    ushort UnsavedMask = 0,
    string? AutoSaveMessage = null)
{
    /// <summary>
    /// An unacknowledged result still reads as success: ActionService builds results only after
    /// status polling confirmed completion, and it never resends.
    /// </summary>
    public string Message => Acknowledged
        ? ChannelActionText.Describe(Action) + "成功"
        : ChannelActionText.Describe(Action) + "成功（写应答丢失，经查询操作序号/最后动作确认，未重发）";
}
