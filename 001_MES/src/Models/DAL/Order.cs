/*
 * Entity row for one machine's order, holding its data as JSON text, with a finished flag, an
 * optional finish time and finish-data JSON.
 */
using System;
using System.Text.Json;

namespace MES.Models.DAL
{
  public class Order : IMachineSpecificEntity
  {
    public int Id { get; set; }
    public int MachineId { get; set; }
    public string? OrderNumber { get; set; }

    public DateTime CreatedDateTime { get; set; }
    public required string DataJson { get; set; }

    public bool Finished { get; set; }
    public DateTime? FinishedDateTime { get; set; }
    public required string FinishedDataJson { get; set; }
  }
}
