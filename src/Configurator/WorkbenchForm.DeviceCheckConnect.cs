/*
 * Part of the workbench form: it connects to a device by running script calls in the embedded web
 * page, waits up to five seconds for the session to report a link, and prints the newest entries
 * of the shared transaction log.
 */
using System.Text.Json;
using LANSARIA.Core;
using Microsoft.Web.WebView2.WinForms;

namespace LANSARIA.Configurator;

public sealed partial class WorkbenchForm : Form
{
    private async Task<string> ConnectForDeviceCheckAsync(DeviceCheckOptions options, Action<string> line)
    {
        // The settings are serialized to JSON so they can be placed directly into the script call
        // as an object literal.
        var connectArgs = JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["port"] = options.Port,
            ["baudRate"] = options.BaudRate,
            ["formatCode"] = options.FormatCode,
            ["station"] = options.Station,
        });
        var raw = await InvokeDeviceCheckAsync(
            "连接",
            $"window.__lansariaDeviceCheck.connect({connectArgs})",
            "window.__lansariaDeviceCheck.connectResult()",
            60000);
        line($"[信息] 连接桥应答：{raw}");
        // Checks every 100 ms for at most five seconds; if the link never comes up, the raw reply
        // is still returned without error.
        var deadline = DateTimeOffset.Now.AddSeconds(5);
        while (DateTimeOffset.Now < deadline && !_session.IsConnected)
        {
            await Task.Delay(100);
        }

        return raw;
    }

    private void DumpTransactionLog(Action<string> line, int maxLines = 24)
    {
        string[] snapshot;
        // The copy is taken under the log's lock, and printing works from the copy after the lock
        // is released.
        lock (_transactionLog)
            snapshot = _transactionLog.ToArray();
        // With 30 entries and maxLines 24, entries 6 through 29 are kept; a shorter log prints in
        // full.
        var tail = snapshot.Length > maxLines ? snapshot.Skip(snapshot.Length - maxLines).ToArray() : snapshot;
        line($"---- 事务/动作日志（最近 {tail.Length} 条）----");
        foreach (var row in tail)
            line($"[日志] {row}");
    }
}
