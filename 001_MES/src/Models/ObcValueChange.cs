/*
 * Immutable report of a tag's new value, quality flag and timestamp, as handed to each job.
 */
using System;
using Opc.UaFx;

namespace MES.Models;

public readonly struct ObcValueChange
{
   public required OpcNodeId Tag { get; init; }
   public required object Value { get; init; }
   public required bool Quality { get; init; }
   public required DateTime TimeStamp { get; init; }
}
