/*
 * Entity row for a stem on a machine, holding an optional DMC, index number and production order.
 */
using System.ComponentModel.DataAnnotations;

namespace MES.Models.DAL
{
    public class Stem : IMachineSpecificEntity
    {
        [Key] public int Id { get; set; }
        public int MachineId { get; set; }
        public DateTime CreatedDateTime { get; set; }

        /// <summary>
        /// All three identifiers are nullable and not required, so readers must handle null for
        /// each.
        /// </summary>
        public string? DMC { get; set; }
        public string? IndexNumber { get; set; }
        public string? ProductionOrder { get; set; }
    }
}
