/*
 * Outcome of a read: success, bad quality, or timeout.
 */
namespace MES.Models
{
  public enum ReadResult
  {
    Success,
    BadQuality,
    Timeout
  }
}
