/*
 * Defines an exception that keeps the rejected field's name and prefixes its message with it.
 */
namespace LANSARIA.Core;

/// <summary>参数校验失败，Field 为出错字段。</summary>
public sealed class ParameterValidationException : Exception
{
    public ParameterValidationException(string field, string message)
        : base($"{field}：{message}")
    {
        Field = field;
    }

    public string Field { get; }
}
