/*
 * Maps exceptions to the string result codes the JavaScript front end understands. ForException
 * first matches by exception type, then by substrings of the message, and finally falls back to
 * UNKNOWN. ForMessage passes a caller-chosen code and message through unchanged.
 */
using LANSARIA.Protocol;

namespace LANSARIA.Core;

/// <summary>
/// 桥接命令结果码。这是 JS 与 C# 的契约。
/// </summary>
public static class BridgeCodes
{
    public const string Ok = "OK";
    public const string AuthUnknown = "AUTH_UNKNOWN";
    public const string NoDevice = "NO_DEVICE";
    public const string ConnectFailed = "CONNECT_FAILED";
    public const string DeviceMismatch = "DEVICE_MISMATCH";
    public const string Busy = "BUSY";
    public const string InvalidArgument = "INVALID_ARGUMENT";
    public const string ParamInvalid = "PARAM_INVALID";
    public const string ParamReadbackMismatch = "PARAM_READBACK_MISMATCH";
    public const string WriteAckLost = "WRITE_ACK_LOST";
    public const string Timeout = "TIMEOUT";
    public const string ModbusExceptionCode = "MODBUS_EXCEPTION";
    public const string ActionFailed = "ACTION_FAILED";
    public const string SaveFailed = "SAVE_FAILED";
    public const string CommFailed = "COMM_FAILED";
    public const string CommUnconfirmed = "COMM_UNCONFIRMED";
    public const string RecordingEmpty = "RECORDING_EMPTY";
    public const string ExportFailed = "EXPORT_FAILED";
    public const string SamplingRateReadbackMismatch = "SAMPLING_RATE_READBACK_MISMATCH";
    /// <summary>采样速率未生效。</summary>
    public const string SamplingRateNotEffective = "SAMPLING_RATE_NOT_EFFECTIVE";
    public const string SamplingRateUnsupported = "SAMPLING_RATE_UNSUPPORTED";
    public const string Rejected = "REJECTED";
    public const string Unknown = "UNKNOWN";
    public const string PortOccupied = "PORT_OCCUPIED";
    public const string PortMissing = "PORT_MISSING";
    public const string PollStillAlive = "POLL_STILL_ALIVE";
    public const string ConnectBusy = "CONNECT_BUSY";
    public const string DisconnectInProgress = "DISCONNECT_IN_PROGRESS";

    /// <summary>动作发送前预检失败。</summary>
    public const string ActionPrecheckFailed = "ACTION_PRECHECK_FAILED";

    /// <summary>把异常映射为桥接结果码。其余异常按消息特征识别。</summary>
    public static (string Code, string Message) ForException(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        var message = exception.Message;
        // Arms are tried top to bottom, so a type listed earlier wins over any later base type,
        // and every type arm wins over the message checks; AccessDeniedException, for instance, is
        // an IOException but never reaches the message arms.
        return exception switch
        {
            AccessDeniedException denied => (denied.Code, message),
            SessionConflictException conflict => (conflict.Code, message),
            PortOccupiedException => (PortOccupied, message),
            ActionPrecheckException => (ActionPrecheckFailed, message),
            SamplingRateReadbackException => (SamplingRateReadbackMismatch, message),
            ParameterValidationException => (ParamInvalid, message),
            ModbusTimeoutException when message.Contains("应答丢失", StringComparison.Ordinal) => (WriteAckLost, message),
            ModbusTimeoutException => (Timeout, message),
            ModbusResponseMisalignedException => ("MODBUS_RESPONSE_MISALIGNED", message),
            ModbusException => (ModbusExceptionCode, message),
            ChannelActionException => (message.Contains("保存", StringComparison.Ordinal) ? SaveFailed : ActionFailed, message),
            DeviceMismatchException => (DeviceMismatch, message),
            TimeoutException => (Timeout, message),
            ArgumentException => (InvalidArgument, message),
            _ when message.Contains("通信参数应用未确认", StringComparison.Ordinal) => (CommUnconfirmed, message),
            _ when message.Contains("通信参数", StringComparison.Ordinal) => (CommFailed, message),
            _ when message.Contains("回读不一致", StringComparison.Ordinal) => (ParamReadbackMismatch, message),
            _ when message.Contains("应答丢失", StringComparison.Ordinal) => (WriteAckLost, message),
            _ when message.Contains("不存在或已拔出", StringComparison.Ordinal) => (PortMissing, message),
            _ when message.Contains("未连接", StringComparison.Ordinal) => (NoDevice, message),
            _ when message.Contains("正在执行", StringComparison.Ordinal) => (Busy, message),
            _ => (Unknown, message),
        };
    }

    public static (string Code, string Message) ForMessage(string code, string message) => (code, message);
}
