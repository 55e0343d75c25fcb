/*
 * What ModbusDevice needs from a serial line: open and close it, send a frame, and read the bytes
 * that arrive before a deadline.
 */
namespace LANSARIA.Transport;

public interface IModbusTransport : IDisposable
{
    bool IsOpen { get; }

    void Open();

    void Close();

    void Write(byte[] frame);

    /// <summary>
    /// Reads up to count bytes into buffer at offset, waiting at most timeoutMs for the first one;
    /// returns 0 when nothing arrived in that time.
    /// </summary>
    int Read(byte[] buffer, int offset, int count, int timeoutMs);

    /// <summary>Drops whatever is waiting in the receive buffer and returns how many bytes that was.</summary>
    int DiscardInput();
}
