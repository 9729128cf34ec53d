/*
 * Answers a PLC keep-alive handshake. When the tag reads true with good quality, it writes true
 * and then false and records the UTC write time. ForceRun does the same writes without checking
 * the cached value.
 */
using MES.Managers;
using MES.Models;
using Opc.UaFx;
using OpcUA.Common;

namespace MES.Jobs;

public class KeepAliveJob : IJob, IKeepAliveJob
{
    private readonly MachineContext _machineContext;
    private ObcValue<bool> keepAlive;

    public DateTime LastKeepAliveWriteDateTime { get; private set; }
    public OpcNodeId TagKeepAlive { get; }

    public KeepAliveJob(MachineContext machineContext)
    {
        _machineContext = machineContext;
        // Registers this instance on the shared context, where other code can reach it, for
        // example to call ForceRun.
        _machineContext.KeepAliveJob = this;
        TagKeepAlive = OpcNodeCache.GetOrCreate("\"dataGlobalMESData\".\"bKeepAlive\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
    }

    public void Init(bool force = false) { }

    public IEnumerable<OpcNodeId> GetReadTagNames()
    {
        yield return TagKeepAlive;
    }

    public void ValueChanged(ObcValueChange obcValueChange)
    {
        if (obcValueChange.Tag.ValueAsString == TagKeepAlive.ValueAsString)
        {
            DataManager.TryCastGet(obcValueChange, ref keepAlive);
        }
    }

    public void Run() => RunInternal(false);
    public void ForceRun() => RunInternal(true);

    private void RunInternal(bool force = false)
    {
        // Without force, a sample that is bad quality or false skips the write.
        if (!force)
        {
            if (!keepAlive.Quality) 
                return;

            if (!keepAlive.Value) 
                return;
        }

        // Write "I am alive"
        LastKeepAliveWriteDateTime = DateTime.UtcNow;

        // First true
        _machineContext.OpcUaManager.WriteTag(TagKeepAlive, true);

        // Then false (force trigger)
        _machineContext.OpcUaManager.WriteTag(TagKeepAlive, false);
    }
}
