/*
 * Enumerates serial port availability states and the four supported frame formats.
 */
namespace LANSARIA.Transport;

public enum PortAvailability
{
    Available,
    Occupied,
    Missing,
    Error
}

public enum SerialFormat
{
    EightNoneOne,
    EightEvenOne,
    EightOddOne,
    EightNoneTwo
}
