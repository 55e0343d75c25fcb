/*
 * Lists the device check steps as one enum, in declared order.
 */
using LANSARIA.Core;

namespace LANSARIA.Configurator;

public enum DeviceCheckStep
{
    HoldAndDisconnect,
    ReconnectRead,
    Calibration,
    BusBenchmark,
    TimeoutInjection,
    StressPages,
    PowerCycle
}
