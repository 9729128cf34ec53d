/*
 * The values are distinct powers of two, so they can be combined as bit flags, and All sets every
 * bit.
 */
using System.ComponentModel.Design.Serialization;

namespace MES.Models
{
  enum JobTypes : uint
  {
    KeepAlive = 1,
    FinishedOrder = 2,
    NewOrder = 4,
    Parameter = 8,
    PalletInfeed = 16,
    PalletOutfeed = 32,
    Process = 64,
    StemValidation = 128,
    StemCreation = 256,
    All = uint.MaxValue
  }
}
