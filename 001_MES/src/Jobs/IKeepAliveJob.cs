/*
 * Contract for a keep-alive job that exposes its tag and its last write time, and can be run on
 * demand.
 */
using Opc.UaFx;

namespace MES.Jobs
{
  public interface IKeepAliveJob
  {
    DateTime LastKeepAliveWriteDateTime { get; }
    OpcNodeId TagKeepAlive { get; }

    void ForceRun();
  }
}
