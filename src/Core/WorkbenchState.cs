/*
 * Records that tie a realtime block to its sequence number and time, and that hold batch action
 * results.
 */
using System;
using System.Collections.Generic;

namespace LANSARIA.Core;

public sealed record WorkbenchRealtime(long Sequence, DateTimeOffset Timestamp, RealtimeBlock Block, ushort[]? BatchFlags = null);

public sealed record BatchActionResult(
    IReadOnlyList<ActionResult> Results,
    ushort[] StatusWords,
    ushort[] ErrorWords);
