/*
 * Entity row recording a pallet ID and its count of unloaded parts for one machine.
 */
using System;

namespace MES.Models.DAL
{
  public class PalletInfeed : IMachineSpecificEntity
  {
    public int Id { get; set; }
    public int MachineId { get; set; }
    public DateTime CreatedDateTime { get; set; }

    public required string PalletID { get; set; }

    public required int AmountOfUnloadedParts { get; set; }
  }
}
