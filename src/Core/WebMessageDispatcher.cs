/*
 * Sends JSON strings to the web view from any thread. On the UI thread, Post calls send directly;
 * on any other thread, it passes the call to the marshal callback. All three callbacks must be
 * given to the constructor.
 */
using System;

namespace LANSARIA.Core;

/// <summary>
/// WebView2 后台消息转发；所有发送必须回到控件线程。
/// </summary>
public sealed class WebMessageDispatcher
{
    private readonly Func<bool> _isUiThread;
    private readonly Action<Action> _marshal;
    private readonly Action<string> _send;

    public WebMessageDispatcher(Func<bool> isUiThread, Action<Action> marshal, Action<string> send)
    {
        _isUiThread = isUiThread ?? throw new ArgumentNullException(nameof(isUiThread));
        _marshal = marshal ?? throw new ArgumentNullException(nameof(marshal));
        _send = send ?? throw new ArgumentNullException(nameof(send));
    }

    public void Post(string json)
    {
        if (!_isUiThread())
        {
            // From a background thread, Post returns without waiting for the send; when the send
            // runs depends on the marshal callback that was supplied.
            _marshal(() => _send(json));
            return;
        }
        _send(json);
    }
}
