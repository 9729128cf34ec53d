/*
 * Outcome of a write, from no error through three failure cases.
 */
namespace MES.Models
{
  public enum WriteResult
  {
    NoError,
    ServiceNotReachable,
    ValueCouldNotBeSetWithinDeadband,
    MismatchdTagsAndValues
  }
}
