/*
 * Common shape for a read value: its timestamp and a boolean quality flag.
 */
namespace MES.Models
{
  public interface IObcValue
  {
    public DateTime Timestamp { get; }
    public bool Quality { get; }
  }
}
