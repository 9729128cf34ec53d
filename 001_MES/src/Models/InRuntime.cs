/*
 * A three-state runtime status with values -1, 0 and 1.
 */
namespace MES.Models
{
  enum InRuntime
  {
    NotReachable = -1,
    NotInRuntime = 0,
    InRuntime = 1
  }
}
