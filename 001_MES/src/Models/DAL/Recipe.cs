/*
 * Entity row storing a machine's recipe as JSON text under an index name, with a version number;
 * Clone produces a copy of the row.
 */
using System.ComponentModel.DataAnnotations;

namespace MES.Models.DAL
{
    public class Recipe : IMachineSpecificEntity
    {
        [Key] public int Id { get; set; }
        public int MachineId { get; set; }
        public int Version { get; set; }
        public DateTime CreatedDateTime { get; set; }
        public required string IndexName { get; set; }
        public required string DataJson { get; set; }

        /// <summary>
        /// Copies Id, Version, CreatedDateTime, IndexName and DataJson into a new Recipe; MachineId
        /// is not assigned, so the copy holds 0 there.
        /// </summary>
        internal Recipe Clone()
        {
            return new()
            {
                Id = this.Id,
                Version = this.Version,
                CreatedDateTime = this.CreatedDateTime,
                IndexName = this.IndexName,
                DataJson = this.DataJson,
            };
        }
    }
}
