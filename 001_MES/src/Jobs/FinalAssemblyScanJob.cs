/*
 * Watches a PLC scan flag. On each new true sample it reads a scanned DMC, production order and
 * index number from the PLC, stores them as a final assembly scan, and writes the outcome back to
 * the PLC. ValueChanged caches the latest trigger sample, and Run decides whether that sample is
 * true, good and not yet handled. SaveScan does the reads, the checks and the database save. The
 * nested response class writes each FromMES tag directly when Clear, SetError or SetSuccess is
 * called, so no separate write step follows.
 */
using MES.DAL;
using MES.Managers;
using MES.Models;
using MES.Models.DAL;
using Opc.UaFx;
using OpcUA.Common;

namespace MES.Jobs;

internal class FinalAssemblyScanJob : IJob
{
    /// <summary>
    /// This is the only subscribed tag; the three data tags below are read on demand in SaveScan.
    /// </summary>
    private readonly OpcNodeId _TagTrigger;
    private readonly OpcNodeId _tagDataDmc;
    private readonly OpcNodeId _tagDataProductionOrder;
    private readonly OpcNodeId _tagDataIndexNumber;
    private readonly MachineContext _machineContext;
    /// <summary>
    /// Latest trigger sample stored by ValueChanged. Run checks its Value, Quality and Timestamp,
    /// and lastUsedTriggerDateTime holds the timestamp of the last sample acted on.
    /// </summary>
    private ObcValue<bool> trigger;
    private DateTime lastUsedTriggerDateTime;

    public FinalAssemblyScanJob(MachineContext machineContext)
    {
        _machineContext = machineContext;
        _TagTrigger = OpcNodeCache.GetOrCreate("\"dataFinalAssembly\".\"Interface\".\"ToMES\".\"bScanned\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
        _tagDataDmc = OpcNodeCache.GetOrCreate("\"dataFinalAssembly\".\"Interface\".\"ToMES\".\"sDMC\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
        _tagDataProductionOrder = OpcNodeCache.GetOrCreate("\"dataFinalAssembly\".\"Interface\".\"ToMES\".\"sProductionOrder\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
        _tagDataIndexNumber = OpcNodeCache.GetOrCreate("\"dataFinalAssembly\".\"Interface\".\"ToMES\".\"sIndexNumber\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
    }

    public void Init(bool force = false) { }

    public IEnumerable<OpcNodeId> GetReadTagNames()
    {
        yield return _TagTrigger;
    }

    public void ValueChanged(ObcValueChange obcValueChange)
    {
        // Notifications for other nodes are ignored; a matching one overwrites the cached trigger
        // sample.
        if (obcValueChange.Tag.ValueAsString == _TagTrigger.ValueAsString)
            DataManager.TryCastGet(obcValueChange, ref trigger);
    }

    public void Run()
    {
        // All three checks must pass. For example, if the flag stays true and no sample with a new
        // timestamp arrives, later Run calls stop at the timestamp check and the scan is saved
        // only once.
        if (!trigger.Value)
            return;

        if (!trigger.Quality)
            return;

        if (trigger.Timestamp == lastUsedTriggerDateTime)
            return;

        // This is stored before SaveScan, so a failed save is not retried for the same sample.
        lastUsedTriggerDateTime = trigger.Timestamp;

        SaveScan();
    }

    /// <summary>
    /// Each failure path makes one SetError call and returns.
    /// </summary>
    private void SaveScan()
    {
        var response = new FinalAssemblyScanResponse(_machineContext);

        // This is set only after SetSuccess has completed, so the catch block knows whether a
        // success result was already written.
        var isOk = false;

        try
        {
            // Read Data
            if (!_machineContext.OpcUaManager.TryReadNodeValue(_tagDataDmc, out string? newDmcValue, out string? error))
            {
                response.SetError("Could not read DMC value: " + error);
                return;
            }

            if (!_machineContext.OpcUaManager.TryReadNodeValue(_tagDataProductionOrder, out string? productionOrder, out var productionOrderError))
            {
                response.SetError("Could not read DMC value: " + productionOrderError);
                return;
            }
            if (!_machineContext.OpcUaManager.TryReadNodeValue(_tagDataIndexNumber, out string? indexNumber, out var indexNumberError))
            {
                response.SetError("Could not read DMC value: " + indexNumberError);
                return;
            }

            // A read can succeed and still return a null or empty string; such values are rejected
            // instead of saved.
            if (string.IsNullOrEmpty(newDmcValue))
            {
                response.SetError("No DMC value was set");
                return;
            }

            if (string.IsNullOrEmpty(productionOrder))
            {
                response.SetError("No ProductionOrder value was set");
                return;
            }

            if (string.IsNullOrEmpty(indexNumber))
            {
                response.SetError("No IndexNumber value was set");
                return;
            }

            // Reached only with three non-empty values. It resets the FromMES tags and marks the
            // response empty until an outcome is set.
            response.Clear();

            using (var dbContext = new MesContextManager(_machineContext))
            {
                // Save new Assembly Scan order
                var scan = new Models.DAL.FinalAssemblyScan
                {
                    DMC = newDmcValue,
                    ProductionOrder = productionOrder,
                    IndexNumber = indexNumber
                };
                // A scan with the same DMC, production order and index number adds no row; it only
                // refreshes the existing row's LastUpdatedDateTime.
                FinalAssemblyScanDalManager.CreateOrUpdate(dbContext, scan);

                // Nothing is persisted before this call; an exception here skips SetSuccess and
                // ends in a technical error response.
                dbContext.SaveChanges();

                response.SetSuccess(newDmcValue, productionOrder, indexNumber);
                isOk = true;
            }
        }
        catch (Exception ex)
        {
            // Once a success has been written, an exception is only logged, so the PLC keeps the
            // success result.
            Log.Error("Exception when getting order: " + ex.Message, _machineContext);
            if (!isOk)
                response.SetError("Technical error: " + ex.Message);
        }
        finally
        {
            // IsEmpty is true only between Clear and an outcome. It starts false, so a response
            // that never reached Clear is left as it is.
            if (response.IsEmpty)
                response.SetError("Unknown error");
        }
    }

    /// <summary>
    /// Reports the scan outcome through the PLC's FromMES tags.
    /// </summary>
    private class FinalAssemblyScanResponse : ComplexNodeWithValues
    {
        private readonly OpcNodeId _tagScanProcessed;
        private readonly OpcNodeId _tagAlarmCode;
        private readonly OpcNodeId _tagProductionOrder;
        private readonly OpcNodeId _tagDMC;
        private readonly OpcNodeId _tagIndexNumber;
        private readonly OpcNodeId _tagErrorMessage;

        private readonly MachineContext _machineContext;

        public bool IsEmpty { get; private set; }

        public FinalAssemblyScanResponse(MachineContext machineContext)
        {
            _machineContext = machineContext;
            _tagScanProcessed = OpcNodeCache.GetOrCreate("\"dataFinalAssembly\".\"Interface\".\"FromMES\".\"bScanProcessed\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            _tagAlarmCode = OpcNodeCache.GetOrCreate("\"dataFinalAssembly\".\"Interface\".\"FromMES\".\"iAlarmCode\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            _tagProductionOrder = OpcNodeCache.GetOrCreate("\"dataFinalAssembly\".\"Interface\".\"FromMES\".\"sProductionOrder\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            _tagDMC = OpcNodeCache.GetOrCreate("\"dataFinalAssembly\".\"Interface\".\"FromMES\".\"sDMC\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            _tagIndexNumber = OpcNodeCache.GetOrCreate("\"dataFinalAssembly\".\"Interface\".\"FromMES\".\"sIndexNumber\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            _tagErrorMessage = OpcNodeCache.GetOrCreate("\"dataFinalAssembly\".\"Interface\".\"FromMES\".\"sErrorMessage\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
        }

        /// <summary>
        /// bScanProcessed is written false first, so the handshake flag is down while alarm code 1,
        /// empty data fields and the placeholder message are written.
        /// </summary>
        public void Clear()
        {
            IsEmpty = true;
            _machineContext.OpcUaManager.WriteTag(_tagScanProcessed, false);
            _machineContext.OpcUaManager.WriteTag(_tagAlarmCode, (short)1);
            _machineContext.OpcUaManager.WriteTag(_tagProductionOrder, "");
            _machineContext.OpcUaManager.WriteTag(_tagDMC, "");
            _machineContext.OpcUaManager.WriteTag(_tagIndexNumber, "");
            _machineContext.OpcUaManager.WriteTag(_tagErrorMessage, "Unknown error");
        }

        public void SetError(string errorMessage)
        {
            // Alarm code 1 with empty data fields marks a failure. A null message becomes "Unknown
            // error"; other messages are shortened by TrimErrorMessage.
            Log.Error("FinalAssemblyScanResponse error: " + errorMessage, _machineContext);
            _machineContext.OpcUaManager.WriteTag(_tagAlarmCode, (short)1);
            _machineContext.OpcUaManager.WriteTag(_tagProductionOrder, "");
            _machineContext.OpcUaManager.WriteTag(_tagDMC, "");
            _machineContext.OpcUaManager.WriteTag(_tagIndexNumber, "");
            _machineContext.OpcUaManager.WriteTag(_tagErrorMessage, errorMessage?.TrimErrorMessage() ?? "Unknown error");
            // In both SetError and SetSuccess, bScanProcessed is written last, after the values it
            // reports.
            _machineContext.OpcUaManager.WriteTag(_tagScanProcessed, true);
            IsEmpty = false;
        }

        public void SetSuccess(string dmc, string productionOrder, string stemIndexNumber)
        {
            // Alarm code 0 marks success, and the saved values are echoed back to the PLC.
            _machineContext.OpcUaManager.WriteTag(_tagAlarmCode, (short)0);
            _machineContext.OpcUaManager.WriteTag(_tagProductionOrder, productionOrder);
            _machineContext.OpcUaManager.WriteTag(_tagDMC, dmc);
            _machineContext.OpcUaManager.WriteTag(_tagIndexNumber, stemIndexNumber);
            _machineContext.OpcUaManager.WriteTag(_tagErrorMessage, "");
            _machineContext.OpcUaManager.WriteTag(_tagScanProcessed, true);

            IsEmpty = false;
        }
    }
}
