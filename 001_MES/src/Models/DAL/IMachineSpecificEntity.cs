/*
 * Marks entities that carry a machine id, which MesContextManager sets on add and filters on read.
 */
namespace MES.Models.DAL
{
  public interface IMachineSpecificEntity
  {
    public int MachineId
    {
      get; set;
    }
  }
}
