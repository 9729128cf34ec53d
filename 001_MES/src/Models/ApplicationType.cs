/*
 * Lists the kinds of application this program can run as.
 */
namespace MES.Models
{
  public enum ApplicationType
  {
    MES,
    NiceLabelIntegration
  }
}
