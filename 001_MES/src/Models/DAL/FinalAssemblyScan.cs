/*
 * Entity row recording a scanned DMC with its index number and production order for one machine,
 * plus creation and update times.
 */
using System;

namespace MES.Models.DAL
{
   public class FinalAssemblyScan : IMachineSpecificEntity
   {
      public int Id { get; set; }
      public int MachineId { get; set; }
      public DateTime CreatedDateTime { get; set; }
      public DateTime LastUpdatedDateTime { get; set; }
      public string DMC { get; set; }
      public string IndexNumber { get; set; }
      public string ProductionOrder { get; set; }
   }
}
