/*
 * Declares the record that ConnectWorker returns from the pool thread, carrying the opened device,
 * its identity, the per-channel parameters and the optional communication settings and CH0
 * diagnostics, which OnConnectClicked applies on the UI thread.
 */
using LANSARIA.Core;
using LANSARIA.Transport;

namespace LANSARIA.Configurator;

/// <summary>
/// 连接结果：由连接线程产生，UI 线程一次性应用。
/// </summary>
public sealed partial class MainForm
{
    /// <summary>
    /// Parameters always has 8 entries. Entries at or past the channel count, or all of them when
    /// business writes are not allowed, stay null. CurrentComm and FirstChannelDiagnostics are null
    /// when their reads were skipped or timed out.
    /// </summary>
    private sealed record ConnectResult(
        ModbusDevice Device,
        DeviceIdentity Identity,
        ChannelParameters?[] Parameters,
        ModbusCommSettings? CurrentComm,
        ChannelDiagnostics? FirstChannelDiagnostics);
}
