/*
 * Answers a PLC stem-validation request by looking up the Stem stored for the DMC the PLC supplies
 * and returning its index number. The reply is one complex OPC UA node: Init must run before the
 * first trigger, loading the node layout from a per-machine JSON cache file or from the server and
 * wrapping it in a StemValidationResponse. Run uses a true, good-quality, new-timestamp trigger
 * check. StemValidate fills the response and writes the whole node once, in its finally block,
 * whatever the outcome.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using Opc.UaFx;
using Opc.UaFx.Client;
using MES.Models;
using OpcUA.Common;
using MES.DAL;
using MES.Models.DAL;
using MES.Managers;

namespace MES.Jobs;

class StemValidationJob: IJob
{
    private readonly OpcNodeId _TagTrigger;
    private readonly OpcNodeId _tagTriggerDataDmc;

    private readonly OpcNodeId tagResponseComplex;

    private readonly MachineContext _machineContext;

    /// <summary>
    /// One response instance is reused for every request, so StemValidate clears it before each
    /// use.
    /// </summary>
    private StemValidationResponse _complexResponseWithValues = null;
    private ComplexNode _complexResponse = null;
    private ObcValue<bool> trigger;
    private DateTime lastUsedTriggerDateTime;

    public StemValidationJob(MachineContext machineContext)
    {
        _machineContext = machineContext;

        _TagTrigger = OpcNodeCache.GetOrCreate("\"dataStemValidationMES\".\"Interface\".\"ToMES\".\"bRequestStemValidation\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
        _tagTriggerDataDmc = OpcNodeCache.GetOrCreate("\"dataStemValidationMES\".\"Interface\".\"ToMES\".\"sDMC\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);

        tagResponseComplex = OpcNodeCache.GetOrCreate("\"dataStemValidationMES\".\"Interface\".\"FromMES\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
    }

    public void Init(bool force = false)
    {
        // The node is loaded on the first call only, unless force asks for a reload.
        if (force || _complexResponse == null)
        {
            string cacheFolder = MESConfig.Global.CacheFolder;
            // The file name includes the machine id, so machines do not share a cached layout.
            string cacheFilePath = Path.Combine(cacheFolder, $@"{_machineContext.Config.Id}_StemValidation_ComplexResponse.json");
            _complexResponse = ComplexNode.CreateFromFileOrOpc(_machineContext.OpcUaManager.Client, tagResponseComplex, cacheFilePath);
            _complexResponseWithValues = ComplexNodeWithValues.CreateFrom(_complexResponse, () => new StemValidationResponse(_machineContext));
        }
    }

    public IEnumerable<OpcNodeId> GetReadTagNames()
    {
        yield return _TagTrigger;
    }

    public void ValueChanged(ObcValueChange obcValueChange)
    {
        if (obcValueChange.Tag.ValueAsString == _TagTrigger.ValueAsString) DataManager.TryCastGet(obcValueChange, ref trigger);
    }

    public void Run()
    {
        if (!trigger.Value) return;
        if (!trigger.Quality) return;
        // A trigger already handled at this timestamp is skipped, so one trigger gives one reply.
        if (trigger.Timestamp == lastUsedTriggerDateTime) return;

        lastUsedTriggerDateTime = trigger.Timestamp;

        StemValidate();
    }

    private void StemValidate()
    {
        // Null here if Init has not run.
        StemValidationResponse response = _complexResponseWithValues;
        try
        {
            // Clear runs before the context opens, so fields left from the previous request never
            // reach the reply.
            response.Clear();
            using (var db = new MesContextManager(_machineContext))
            {
                // A default error, set without logging, so that any path that returns without
                // SetSuccess still reports a failure.
                response.Error = true;
                response.ErrorCause = "No validation step has been implemented";

                if (!_machineContext.OpcUaManager.TryReadNodeValue(_tagTriggerDataDmc, out string dmc, out string error)) { response.SetError($"Could not read DMC value: {error}"); return; }

                if (string.IsNullOrEmpty(dmc)) { response.SetError($"No DMC value was set"); return; }

                Stem existingStem = StemDalManager.GetByDMC(db, dmc);
                // A DMC with no stored stem counts as an error, and so does a stem without an
                // index number on the next line.
                if (existingStem == null) { response.SetError($"No STEM found for DMC '{dmc}'"); return; }

                if (string.IsNullOrEmpty(existingStem.IndexNumber)) { response.SetError($"Stem found for {dmc}, but contains no IndexNumber."); return; }

                response.SetSuccess(existingStem.IndexNumber);
            }
        }
        catch (Exception ex)
        {
            Log.Error($"Exception when getting order: {ex.Message}", _machineContext);
            // Replaces the default error, but never a success already set.
            if (!response.StemValidationDone) response.SetError($"Technical error: {ex.Message}");
        }
        finally
        {
            // Catches a response left with neither flag set.
            if (response.IsEmpty) response.SetError($"Unknown error");
            // The write result is discarded, so a failed write is not reported from here.
            _machineContext.OpcUaManager.TryWriteComplexNode(response, out _);
        }
    }

    private class StemValidationResponse : ComplexNodeWithValues
    {
        private readonly OpcNodeId _tagStemValidationDone;
        private readonly OpcNodeId _tagError;
        private readonly OpcNodeId _tagErrorCause;
        private readonly OpcNodeId _tagStemIndexNumber;

        private readonly MachineContext _machineContext;

        /// <summary>
        /// Each property maps to one member tag of the reply node through the base class's value
        /// helpers.
        /// </summary>
        public bool StemValidationDone
        {
            get => GetValueBool(_tagStemValidationDone);
            set => SetValue(_tagStemValidationDone, value);
        }

        public bool Error
        {
            get => GetValueBool(_tagError);
            set => SetValue(_tagError, value);
        }

        public string ErrorCause
        {
            get => GetValueString(_tagErrorCause);
            set => SetValue(_tagErrorCause, value);
        }

        public string StemIndexNumber
        {
            get => GetValueString(_tagStemIndexNumber);
            set => SetValue(_tagStemIndexNumber, value);
        }

        /// <summary>
        /// True when neither the done flag nor the error flag is set, as right after Clear.
        /// </summary>
        public bool IsEmpty
        {
            get => !StemValidationDone && !Error;
        }

        public StemValidationResponse(MachineContext machineContext)
        {
            _machineContext = machineContext;

            _tagStemValidationDone = OpcNodeCache.GetOrCreate("\"dataStemValidationMES\".\"Interface\".\"FromMES\".\"bStemValidationDone\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            _tagError = OpcNodeCache.GetOrCreate("\"dataStemValidationMES\".\"Interface\".\"FromMES\".\"bError\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            _tagErrorCause = OpcNodeCache.GetOrCreate("\"dataStemValidationMES\".\"Interface\".\"FromMES\".\"sErrorCause\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            _tagStemIndexNumber = OpcNodeCache.GetOrCreate("\"dataStemValidationMES\".\"Interface\".\"FromMES\".\"sStemIndexNumber\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
        }

        public void Clear()
        {
            Error = false;
            ErrorCause = "";
            StemValidationDone = false;
            StemIndexNumber = "";
        }

        /// <summary>
        /// Also clears the done flag and index number, so after SetError or SetSuccess exactly one
        /// of Error and StemValidationDone is true.
        /// </summary>
        public void SetError(string errorMessage)
        {
            Log.Error($"StemValidationResponse error: {errorMessage}", _machineContext);

            Error = true;
            ErrorCause = errorMessage?.TrimErrorMessage() ?? "Unkonwn error";
            StemValidationDone = false;
            StemIndexNumber = "";
        }

        /// <summary>
        /// Clears the error fields for the same reason, leaving only the done flag and the index
        /// number set.
        /// </summary>
        public void SetSuccess(string stemIndexNumber)
        {
            Error = false;
            ErrorCause = "";
            StemValidationDone = true;
            StemIndexNumber = stemIndexNumber;
        }
    }
}
