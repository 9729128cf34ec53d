/*
 * Contract for a job that reacts to OPC value changes, names the nodes it reads, and can be
 * initialised and run.
 */
using MES.Models;
using Opc.UaFx;

namespace MES.Jobs
{
  public interface IJob
  {
    void ValueChanged(ObcValueChange obcValueChange);
    IEnumerable<OpcNodeId> GetReadTagNames();
    void Run();

    void Init(bool force = false);
  }
}
