/*
 * Supplies the PLC with its next order. On a new true trigger sample, SendOrder takes the oldest
 * unfinished order from the database, rebuilds its stored JSON as a node with values, writes it to
 * the PLC, and then reports success or an error in the response structure. Init loads the data and
 * response layouts from a cache file or from OPC, and must run before the first trigger. The order
 * row is not changed here, so the next order sent depends only on what GetOldestUnfinished
 * returns.
 */
using MES.DAL;
using MES.Managers;
using MES.Models;
using Opc.UaFx;
using OpcUA.Common;
using System.Text.Json.Serialization;

namespace MES.Jobs;

internal class NewOrderJob : IJob
{
    private readonly OpcNodeId tagTrigger;
    public readonly OpcNodeId tagDataComplex;
    private readonly OpcNodeId tagResponseComplex;

    private MachineContext _machineContext;
    /// <summary>
    /// Timestamp of the last handled trigger sample; ValueChanged also uses it to drop older
    /// notifications.
    /// </summary>
    private DateTime lastUsedTriggerDateTime;

    private ObcValue<bool> trigger;

    private ComplexNode? _complexData = null;
    private ComplexNode? _complexResponse = null;

    /// <summary>
    /// Built in Init and reused for every trigger. SendOrder dereferences it without a null check,
    /// so Init must have run.
    /// </summary>
    private NewOrderResponse? _complexResponseWithValues = null;

    public NewOrderJob(MachineContext machineContext)
    {
        _machineContext = machineContext;

        tagTrigger = OpcNodeCache.GetOrCreate("\"dataOrderInfo\".\"MES\".\"NewOrder\".\"Interface\".\"ToMES\".\"bNewOrderPosible\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
        tagDataComplex = OpcNodeCache.GetOrCreate("\"dataOrderInfo\".\"MES\".\"NewOrder\".\"Order\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
        tagResponseComplex = OpcNodeCache.GetOrCreate("\"dataOrderInfo\".\"MES\".\"NewOrder\".\"Interface\".\"FromMES\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
    }

    public void Init(bool force = false) 
    {
        // force reloads both layouts; otherwise each is loaded once. Example: with Config.Id 7,
        // the response layout is cached as 7_NewOrder_ComplexResponse.json.
        if (force || _complexData == null)
        {
            var cacheFolder = MESConfig.Global.CacheFolder;
            var path = Path.Combine(cacheFolder, $"{_machineContext.Config.Id}_NewOrder_ComplexData.json");
            _complexData = ComplexNode.CreateFromFileOrOpc(_machineContext.OpcUaManager.Client, tagDataComplex, path);
        }

        if (force || _complexResponse == null)
        {
            var cacheFolder = MESConfig.Global.CacheFolder;
            var path = Path.Combine(cacheFolder, $"{_machineContext.Config.Id}_NewOrder_ComplexResponse.json");
            _complexResponse = ComplexNode.CreateFromFileOrOpc(_machineContext.OpcUaManager.Client, tagResponseComplex, path);
            _complexResponseWithValues = ComplexNodeWithValues.CreateFrom(_complexResponse, () => new NewOrderResponse(_machineContext));
        }
    }

    public IEnumerable<OpcNodeId> GetReadTagNames()
    {
        yield return tagTrigger;
    }

    public void ValueChanged(ObcValueChange obcValueChange)
    {
        // Notifications not newer than the last handled sample are ignored.
        if (obcValueChange.TimeStamp <= lastUsedTriggerDateTime)
            return;

        if (obcValueChange.Tag.ValueAsString == tagTrigger.ValueAsString)
            DataManager.TryCastGet(obcValueChange, ref trigger);
    }

    public void Run()
    {
        if (!trigger.Value)
            return;

        if (!trigger.Quality)
            return;

        // A trigger that stays true with the same timestamp sends the order only once.
        if (trigger.Timestamp == lastUsedTriggerDateTime)
            return;

        // This is stored before sending, so a failed send is not retried for the same sample.
        lastUsedTriggerDateTime = trigger.Timestamp;

        SendOrder();
    }

    private void SendOrder()
    {
        var response = _complexResponseWithValues!;
        try
        {
            // Write default values
            response.Clear();

            using (var dbContext = new MesContextManager(_machineContext))
            {
                // Get oldest unfinished
                var newOrder = OrderDalManager.GetOldestUnfinished(dbContext);
                // With no unfinished order, the PLC receives an error response instead of order
                // data.
                if (newOrder == null)
                {
                    response.SetError("No unfinished order exists");
                    return;
                }

                // The stored DataJson is turned back into a node with values and written without
                // change.
                var complexWithValues = ComplexNodeWithValues.CreateFromJson(newOrder.DataJson, null);

                _machineContext.OpcUaManager.TryWriteComplexNode(complexWithValues, out var errors);
                // All write errors are joined into one comma-separated message, and success is not
                // set.
                if (errors is not null && errors.Count > 0)
                {
                    response.SetError("Unable to write data to OPC: " + string.Join(", ", errors));
                    return;
                }

                response.SetSuccess();
            }
        }
        // General exception
        catch (Exception ex)
        {
            Log.Error("Exception when getting order: " + ex.Message, _machineContext);
            // Only an empty response gets the technical error, so an outcome set before the
            // exception is kept.
            if (response.IsEmpty) response.SetError("Technical error: " + ex.Message);
        }
        finally
        {
            if (response.IsEmpty) 
                response.SetError("Unknown error");

            // This runs on every path, including the early returns, so each handled trigger ends
            // with one write of the response holding either success or an error.
            _machineContext.OpcUaManager.TryWriteComplexNode(response, out var errors);
        }
    }

    /// <summary>
    /// Dummy value
    /// </summary>
    private class NewOrderTrigger
    {
        [JsonPropertyName("bNewOrderPosible")] public bool NewOrderPossible { get; set; }
    }

    /// <summary>
    /// After Clear, both flags are false. SetSuccess and SetError each leave exactly one of
    /// NewOrderLoaded and Error true.
    /// </summary>
    private class NewOrderResponse : ComplexNodeWithValues
    {
        private readonly OpcNodeId _tagNewOrderLoaded;
        private readonly OpcNodeId _tagError;
        private readonly OpcNodeId _tagErrorCause;
        private readonly MachineContext _machineContext;

        public bool NewOrderLoaded { get => GetValueBool(_tagNewOrderLoaded); set => SetValue(_tagNewOrderLoaded, value); }
        public bool Error { get => GetValueBool(_tagError); set => SetValue(_tagError, value); }
        public string ErrorCause { get => GetValueString(_tagErrorCause); set => SetValue(_tagErrorCause, value); }

        /// <summary>
        /// True only in the state Clear leaves, before any outcome has been set.
        /// </summary>
        public bool IsEmpty => !NewOrderLoaded && !Error;

        public NewOrderResponse(MachineContext machineContext)
        {
            _machineContext = machineContext;

            _tagNewOrderLoaded = OpcNodeCache.GetOrCreate("\"dataOrderInfo\".\"MES\".\"NewOrder\".\"Interface\".\"FromMES\".\"bNewOrderLoaded\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            _tagError = OpcNodeCache.GetOrCreate("\"dataOrderInfo\".\"MES\".\"NewOrder\".\"Interface\".\"FromMES\".\"bError\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            _tagErrorCause = OpcNodeCache.GetOrCreate("\"dataOrderInfo\".\"MES\".\"NewOrder\".\"Interface\".\"FromMES\".\"sErrorCause\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
        }

        public void Clear()
        {
            Error = false;
            ErrorCause = "";
            NewOrderLoaded = false;
        }

        public void SetError(string errorMessage)
        {
            Log.Trace("NewOrderResponse error: " + errorMessage, _machineContext);
            Error = true;
            // A null message becomes "Unknown error"; other messages go through TrimErrorMessage.
            ErrorCause = errorMessage?.TrimErrorMessage() ?? "Unknown error";
            NewOrderLoaded = false;
        }

        public void SetSuccess()
        {
            Error = false;
            ErrorCause = "";
            NewOrderLoaded = true;
        }
    }
}
