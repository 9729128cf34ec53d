/*
 * Entity row recording one pallet leaving a machine, with its ID, welded valve count, variant and
 * order number.
 */
using System.ComponentModel.DataAnnotations;

namespace MES.Models.DAL
{
    public class PalletOutfeed : IMachineSpecificEntity
    {
        [Key] public int Id { get; set; }
        public int MachineId { get; set; }
        public DateTime CreatedDateTime { get; set; }
        /// <summary>
        /// These required members must be set in every object initializer; Id, MachineId and
        /// CreatedDateTime are not required.
        /// </summary>
        public required string PalletID { get; set; }
        public required int QuantityWeldedValves { get; set; }
        public required string VariantName { get; set; }
        public required string OrderNumber { get; set; }
    }
}
