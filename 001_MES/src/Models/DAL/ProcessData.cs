/*
 * Entity row holding one process data record for a machine, keyed to a stem RFID, with its data as
 * JSON text.
 */
using System.ComponentModel.DataAnnotations;

namespace MES.Models.DAL
{
    public class ProcessData : IMachineSpecificEntity
    {
        [Key] public int Id { get; set; }
        public int MachineId { get; set; }
        public DateTime CreatedDateTime { get; set; }
        public required string StemRfId { get; set; }
        /// <summary>
        /// Required yet nullable, so initializers must assign DataJson but may assign null.
        /// </summary>
        public required string? DataJson { get; set; }
    }
}
