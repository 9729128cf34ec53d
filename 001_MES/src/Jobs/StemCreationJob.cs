/*
 * Handles a PLC stem-creation request over OPC UA. It reads DMC, production order and index number
 * from tags, stores a new Stem unless one with that DMC already exists, and writes the outcome
 * back to reply tags. ValueChanged caches the trigger whenever the tag listed by GetReadTagNames
 * changes. Run, called separately, acts only on a true, good-quality trigger with a timestamp not
 * yet handled. StemCreationResponse writes each reply field straight to its tag and tracks with
 * IsEmpty whether an outcome was written, so StemCreate can fall back to "Unknown error".
 */
#nullable disable
using System;
using System.Collections.Generic;
using Opc.UaFx;
using Opc.UaFx.Client;
using MES.Models;
using OpcUA.Common;
using MES.DAL;
using MES.Models.DAL;
using MES.Managers;

namespace MES.Jobs;

class StemCreationJob: IJob
{
    private readonly OpcNodeId _TagTrigger;
    private readonly OpcNodeId _tagDataDmc;
    private readonly OpcNodeId _tagDataProductionOrder;
    private readonly OpcNodeId _tagDataIndexNumber;
    private readonly MachineContext _machineContext;

    /// <summary>
    /// Latest trigger sample, updated by ValueChanged and consumed by Run.
    /// </summary>
    private ObcValue<bool> trigger;
    /// <summary>
    /// Timestamp of the last trigger acted on, so a trigger that stays true with timestamp T
    /// creates one stem and only a new sample at T2 runs again.
    /// </summary>
    private DateTime lastUsedTriggerDateTime;

    public StemCreationJob(MachineContext machineContext)
    {
        _machineContext = machineContext;

        _TagTrigger = OpcNodeCache.GetOrCreate("\"dataStemCreationMES\".\"Interface\".\"ToMES\".\"bStemCreate\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
        _tagDataDmc = OpcNodeCache.GetOrCreate("\"dataStemCreationMES\".\"Interface\".\"ToMES\".\"sDMC\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
        _tagDataProductionOrder = OpcNodeCache.GetOrCreate("\"dataStemCreationMES\".\"Interface\".\"ToMES\".\"sProductionOrder\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
        _tagDataIndexNumber = OpcNodeCache.GetOrCreate("\"dataStemCreationMES\".\"Interface\".\"ToMES\".\"sIndexNumber\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
    }

    /// <summary>
    /// Nothing to prepare, because replies are written tag by tag rather than through a complex
    /// node.
    /// </summary>
    public void Init(bool force = false)
    {
    }

    /// <summary>
    /// Only the trigger is watched; the data tags are read on demand in StemCreate, so they hold
    /// their values at the time the trigger is handled.
    /// </summary>
    public IEnumerable<OpcNodeId> GetReadTagNames()
    {
        yield return _TagTrigger;
    }

    public void ValueChanged(ObcValueChange obcValueChange)
    {
        // Node ids are compared by their string form, and updates for any other tag are ignored.
        if (obcValueChange.Tag.ValueAsString == _TagTrigger.ValueAsString) DataManager.TryCastGet(obcValueChange, ref trigger);
    }

    public void Run()
    {
        if (!trigger.Value) return;
        if (!trigger.Quality) return;
        if (trigger.Timestamp == lastUsedTriggerDateTime) return;

        // Recorded before StemCreate runs, so a trigger whose handling fails or throws is not
        // retried while its timestamp is unchanged.
        lastUsedTriggerDateTime = trigger.Timestamp;

        StemCreate();
    }

    private void StemCreate()
    {
        var response = new StemCreationResponse(_machineContext);
        // Set only after SetSuccess completes, so an exception after that point, such as one from
        // disposing the context, is logged without overwriting the success reply.
        bool saved = false;
        try
        {
            using (var db = new MesContextManager(_machineContext))
            {
                // A failed read or empty value ends the request with SetError before any database
                // access.
                if (!_machineContext.OpcUaManager.TryReadNodeValue(_tagDataDmc, out string dmc, out string error)) { response.SetError($"Could not read DMC value: {error}"); return; }
                if (!_machineContext.OpcUaManager.TryReadNodeValue(_tagDataProductionOrder, out string productionOrder, out error)) { response.SetError($"Could not read DMC value: {error}"); return; }
                if (!_machineContext.OpcUaManager.TryReadNodeValue(_tagDataIndexNumber, out string indexNumber, out error)) { response.SetError($"Could not read DMC value: {error}"); return; }

                if (string.IsNullOrEmpty(dmc)) { response.SetError($"No DMC value was set"); return; }
                if (string.IsNullOrEmpty(productionOrder)) { response.SetError($"No ProductionOrder value was set"); return; }
                if (string.IsNullOrEmpty(indexNumber)) { response.SetError($"No IndexNumber value was set"); return; }

                // Reached only after all three values are present; IsEmpty becomes true so that
                // the finally block reports "Unknown error" if an exception stops the request
                // before an outcome is written.
                response.Clear();

                // Duplicates are detected by DMC alone; the production order and index number do
                // not take part in the check.
                Stem existingStem = StemDalManager.GetByDMC(db, dmc);
                if (existingStem != null)
                {
                    response.SetExistingDmcError(dmc, productionOrder, indexNumber);
                    return;
                }

                StemDalManager.Create(db, new Stem()
                {
                    DMC = dmc,
                    ProductionOrder = productionOrder,
                    IndexNumber = indexNumber
                });

                // The stem is persisted before SetSuccess, so success is reported only for a
                // stored row.
                db.SaveChanges();

                response.SetSuccess(dmc, productionOrder, indexNumber);
                saved = true;
            }
        }
        catch (Exception ex)
        {
            // Every exception is logged, even one raised after success was reported.
            Log.Error($"Exception when getting order: {ex.Message}", _machineContext);
            if (!saved) response.SetError($"Technical error: {ex.Message}");
        }
        finally
        {
            // IsEmpty is still true only when Clear ran and no outcome method followed.
            if (response.IsEmpty) response.SetError($"Unknown error");
        }
    }

    /// <summary>
    /// Writes reply tags immediately through OpcUaManager. The alarm code is 0 for success, 1 for
    /// an error or a cleared state, and 2 for a duplicate DMC. Each outcome method sets the
    /// processed flag true only after the data fields, while Clear resets it to false before the
    /// rest.
    /// </summary>
    private class StemCreationResponse : ComplexNodeWithValues
    {
        private readonly OpcNodeId _tagStemProcessed;
        private readonly OpcNodeId _tagAlarmCode;
        private readonly OpcNodeId _tagDMC;
        private readonly OpcNodeId _tagProductionOrder;
        private readonly OpcNodeId _tagIndexNumber;
        private readonly OpcNodeId _tagErrorMessage;

        private readonly MachineContext _machineContext;

        /// <summary>
        /// Starts false, is set true only by Clear, and is set false again by each of the three
        /// outcome methods.
        /// </summary>
        public bool IsEmpty { get; private set; }

        public StemCreationResponse(MachineContext machineContext)
        {
            _machineContext = machineContext;

            _tagStemProcessed = OpcNodeCache.GetOrCreate("\"dataStemCreationMES\".\"Interface\".\"FromMES\".\"bStemProcessed\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            _tagAlarmCode = OpcNodeCache.GetOrCreate("\"dataStemCreationMES\".\"Interface\".\"FromMES\".\"iAlarmCode\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            _tagDMC = OpcNodeCache.GetOrCreate("\"dataStemCreationMES\".\"Interface\".\"FromMES\".\"sDMC\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            _tagProductionOrder = OpcNodeCache.GetOrCreate("\"dataStemCreationMES\".\"Interface\".\"FromMES\".\"sProductionOrder\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            _tagIndexNumber = OpcNodeCache.GetOrCreate("\"dataStemCreationMES\".\"Interface\".\"FromMES\".\"sIndexNumber\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            _tagErrorMessage = OpcNodeCache.GetOrCreate("\"dataStemCreationMES\".\"Interface\".\"FromMES\".\"sErrorMessage\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
        }

        public void Clear()
        {
            IsEmpty = true;
            _machineContext.OpcUaManager.WriteTag(_tagStemProcessed, false);
            _machineContext.OpcUaManager.WriteTag(_tagAlarmCode, (short)1);
            _machineContext.OpcUaManager.WriteTag(_tagProductionOrder, "");
            _machineContext.OpcUaManager.WriteTag(_tagDMC, "");
            _machineContext.OpcUaManager.WriteTag(_tagIndexNumber, "");
            _machineContext.OpcUaManager.WriteTag(_tagErrorMessage, "Unknown error");
        }

        public void SetError(string errorMessage)
        {
            Log.Error($"StemCreationResponse error: {errorMessage}", _machineContext);

            _machineContext.OpcUaManager.WriteTag(_tagAlarmCode, (short)1);
            _machineContext.OpcUaManager.WriteTag(_tagProductionOrder, "");
            _machineContext.OpcUaManager.WriteTag(_tagDMC, "");
            _machineContext.OpcUaManager.WriteTag(_tagIndexNumber, "");
            // A null message falls back to "Unknown error".
            _machineContext.OpcUaManager.WriteTag(_tagErrorMessage, errorMessage?.TrimErrorMessage() ?? "Unknown error");
            _machineContext.OpcUaManager.WriteTag(_tagStemProcessed, true);

            IsEmpty = false;
        }

        public void SetExistingDmcError(string dmc, string productionOrder, string stemIndexNumber)
        {
            Log.Error($"StemCreationResponse error: DMC already exists.", _machineContext);

            _machineContext.OpcUaManager.WriteTag(_tagAlarmCode, (short)2);
            _machineContext.OpcUaManager.WriteTag(_tagProductionOrder, productionOrder);
            _machineContext.OpcUaManager.WriteTag(_tagDMC, dmc);
            _machineContext.OpcUaManager.WriteTag(_tagIndexNumber, stemIndexNumber);
            _machineContext.OpcUaManager.WriteTag(_tagErrorMessage, "Duplicate DMC");
            _machineContext.OpcUaManager.WriteTag(_tagStemProcessed, true);

            IsEmpty = false;
        }

        public void SetSuccess(string dmc, string productionOrder, string stemIndexNumber)
        {
            _machineContext.OpcUaManager.WriteTag(_tagAlarmCode, (short)0);
            _machineContext.OpcUaManager.WriteTag(_tagProductionOrder, productionOrder);
            _machineContext.OpcUaManager.WriteTag(_tagDMC, dmc);
            _machineContext.OpcUaManager.WriteTag(_tagIndexNumber, stemIndexNumber);
            _machineContext.OpcUaManager.WriteTag(_tagErrorMessage, "");
            _machineContext.OpcUaManager.WriteTag(_tagStemProcessed, true);

            IsEmpty = false;
        }
    }
}
