/*
 * Immutable value of type T with its timestamp and quality flag.
 */
using System;

namespace MES.Models;

public readonly struct ObcValue<T> : IObcValue
{
   public required T Value { get; init; }
   public required DateTime Timestamp { get; init; }
   public required bool Quality { get; init; }
}
