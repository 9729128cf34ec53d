/*
 * Handles the PLC's report that an order is finished. When the trigger turns true with a new
 * timestamp, it reads the Order structure from the PLC and marks the matching database order as
 * finished, storing the read data with it. Init must run before the first trigger: it loads the
 * data and response layouts from a cache file or from OPC and builds the response object. Outcome
 * fields are set along the way, and the whole response structure is written to the PLC once, in
 * the finally block.
 */
using MES.DAL;
using MES.Managers;
using MES.Models;
using Opc.UaFx;
using OpcUA.Common;

namespace MES.Jobs;

internal class FinishedOrderJob : IJob
{
    public readonly OpcNodeId _tagTrigger;
    private readonly OpcNodeId _tagDataComplex;
    private readonly OpcNodeId _tagResponseComplex;

    public MachineContext _machineContext;
    /// <summary>
    /// Timestamp of the last trigger sample acted on; ValueChanged also uses it to drop
    /// notifications that are not newer.
    /// </summary>
    private DateTime lastUsedTriggerDateTime;

    private ObcValue<bool> trigger;

    /// <summary>
    /// These layouts are null until Init runs; SetOrderAsFinished uses them with the null-forgiving
    /// operator.
    /// </summary>
    private ComplexNode? _complexData = null;
    private ComplexNode? _complexResponse = null;

    /// <summary>
    /// One response object is reused for every trigger, and Clear resets it at the start of each
    /// run.
    /// </summary>
    private FinishedOrderResponse? _complexResponseWithValues = null;

    public FinishedOrderJob(MachineContext machineContext)
    {
        _machineContext = machineContext;

        _tagTrigger = OpcNodeCache.GetOrCreate("\"dataOrderInfo\".\"MES\".\"FinishedOrder\".\"Interface\".\"ToMES\".\"bReportOrderFinished\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
        _tagDataComplex = OpcNodeCache.GetOrCreate("\"dataOrderInfo\".\"MES\".\"FinishedOrder\".\"Order\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
        _tagResponseComplex = OpcNodeCache.GetOrCreate("\"dataOrderInfo\".\"MES\".\"FinishedOrder\".\"Interface\".\"FromMES\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
    }

    public void Init(bool force = false)
    {
        // force reloads both layouts; otherwise each one is loaded only while it is null. Example:
        // with Config.Id 3, the data layout is cached as 3_FinishedOrder_ComplexData.json in the
        // global cache folder.
        if (force || _complexData == null)
        {
            var cacheFolder = MESConfig.Global.CacheFolder;
            var path = Path.Combine(cacheFolder, $"{_machineContext.Config.Id}_FinishedOrder_ComplexData.json");
            _complexData = ComplexNode.CreateFromFileOrOpc(_machineContext.OpcUaManager.Client, _tagDataComplex, path);
        }

        if (force || _complexResponse == null)
        {
            var cacheFolder = MESConfig.Global.CacheFolder;
            var path = Path.Combine(cacheFolder, $"{_machineContext.Config.Id}_FinishedOrder_ComplexResponse.json");
            _complexResponse = ComplexNode.CreateFromFileOrOpc(_machineContext.OpcUaManager.Client, _tagResponseComplex, path);
            // The response object is rebuilt together with its layout, so it always matches the
            // layout it was created from.
            _complexResponseWithValues = ComplexNodeWithValues.CreateFrom(_complexResponse, () => new FinishedOrderResponse(_machineContext));
        }
    }

    public IEnumerable<OpcNodeId> GetReadTagNames()
    {
        yield return _tagTrigger;
    }

    public void ValueChanged(ObcValueChange obcValueChange)
    {
        // Notifications timestamped at or before the last handled sample are dropped, so an older
        // sample cannot replace the cached one after a run.
        if (obcValueChange.TimeStamp <= lastUsedTriggerDateTime)
            return;

        if (obcValueChange.Tag.ValueAsString == _tagTrigger.ValueAsString)
            DataManager.TryCastGet(obcValueChange, ref trigger);
    }

    public void Run()
    {
        if (!trigger.Value)
            return;

        if (!trigger.Quality)
            return;

        // A sample whose timestamp was already handled is skipped, so a trigger that stays true
        // causes only one run.
        if (trigger.Timestamp == lastUsedTriggerDateTime)
            return;

        // This is stored before processing, so a failed run is not repeated for the same sample.
        lastUsedTriggerDateTime = trigger.Timestamp;

        SetOrderAsFinished();
    }

    private void SetOrderAsFinished()
    {
        var response = _complexResponseWithValues!;
        try
        {
            // Write default values
            response.Clear();

            // Get
            var orderData = ComplexNodeWithValues.ReadFromOpc(_machineContext.OpcUaManager.Client, _complexData!, () => new FinishedOrderData(_machineContext), out var errors);
            if (errors is not null && errors.Count > 0)
            {
                response.SetError("Unable to read data from OPC: " + string.Join(", ", errors));
                return;
            }

            if (orderData is null)
            {
                response.SetError("No order data found");
                return;
            }

            var orderNumber = orderData.OrderNumber;
            if (string.IsNullOrEmpty(orderNumber))
            {
                response.SetError("No order number received");
                return;
            }

            // Update in DB
            using (var dbContext = new MesContextManager(_machineContext))
            {
                // A missing order and an already finished order are both errors. The second
                // includes the earlier finish time, so a duplicate report can be traced.
                var order = OrderDalManager.GetByOrderNumber(dbContext, orderNumber);
                if (order == null)
                {
                    response.SetError("Order '" + orderNumber + "' not found");
                    return;
                }

                if (order.Finished)
                {
                    response.SetError("Order '" + orderNumber + "' has already been marked as finished on " + order.FinishedDateTime?.ToMesDateTime());
                    return;
                }

                // The finished flag, the UTC finish time and the JSON of the read data are saved
                // together by one SaveChanges call.
                order.Finished = true;
                order.FinishedDateTime = DateTime.UtcNow;
                order.FinishedDataJson = orderData.ToJson();

                dbContext.SaveChanges();

                response.SetSuccess();
            }
        }
        // General exception
        catch (Exception ex)
        {
            Log.Error("Exception when setting order as finished: " + ex.Message, _machineContext);
            // An error is set only if no outcome exists yet, so a success set before the exception
            // is kept.
            if (response.IsEmpty) response.SetError("Technical error: " + ex.Message);
        }
        finally
        {
            if (response.IsEmpty)
                response.SetError("Unknown error");

            // This runs on every path, including the early returns. Together with the IsEmpty
            // guard above, it means the PLC always receives either success or an error.
            _machineContext.OpcUaManager.TryWriteComplexNode(response, out var errors);
        }
    }

    /// <summary>
    /// Typed view of the PLC's Order structure, of which only sOrderNumber is used here.
    /// </summary>
    private class FinishedOrderData : ComplexNodeWithValues
    {
        private readonly OpcNodeId _tagOrderNumber;
        private readonly MachineContext _machineContext;

        public FinishedOrderData(MachineContext machineContext)
        {
            _machineContext = machineContext;
            _tagOrderNumber = OpcNodeCache.GetOrCreate("\"dataOrderInfo\".\"MES\".\"FinishedOrder\".\"Order\".\"sOrderNumber\"", machineContext.Config.OpcUaConnection.NamespaceIndex);
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public string OrderNumber { get => GetValueString(_tagOrderNumber); set => SetValue(_tagOrderNumber, value); }
    }

    /// <summary>
    /// After Clear, OrderDataSaved and Error are both false. SetSuccess and SetError each leave
    /// exactly one of them true.
    /// </summary>
    private class FinishedOrderResponse : ComplexNodeWithValues
    {
        private readonly OpcNodeId _tagOrderDataSaved;
        private readonly OpcNodeId _tagError;
        private readonly OpcNodeId _tagErrorCause;
        private readonly MachineContext _machineContext;

        public bool OrderDataSaved { get => GetValueBool(_tagOrderDataSaved); set => SetValue(_tagOrderDataSaved, value); }
        public bool Error { get => GetValueBool(_tagError); set => SetValue(_tagError, value); }
        public string ErrorCause { get => GetValueString(_tagErrorCause); set => SetValue(_tagErrorCause, value); }

        public FinishedOrderResponse(MachineContext machineContext)
        {
            _machineContext = machineContext;

            _tagOrderDataSaved = OpcNodeCache.GetOrCreate("\"dataOrderInfo\".\"MES\".\"FinishedOrder\".\"Interface\".\"FromMES\".\"bOrderDataSaved\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            _tagError = OpcNodeCache.GetOrCreate("\"dataOrderInfo\".\"MES\".\"FinishedOrder\".\"Interface\".\"FromMES\".\"bError\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            _tagErrorCause = OpcNodeCache.GetOrCreate("\"dataOrderInfo\".\"MES\".\"FinishedOrder\".\"Interface\".\"FromMES\".\"sErrorCause\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
        }

        /// <summary>
        /// True only in the state Clear leaves, before any outcome has been set.
        /// </summary>
        public bool IsEmpty => !OrderDataSaved && !Error;

        public void Clear()
        {
            Error = false;
            ErrorCause = "";
            OrderDataSaved = false;
        }

        public void SetError(string errorMessage)
        {
            Log.Error("FinishedOrderResponse error: " + errorMessage, _machineContext);
            Error = true;
            // A null message becomes "Unknown error"; other messages are shortened by
            // TrimErrorMessage.
            ErrorCause = errorMessage?.TrimErrorMessage() ?? "Unknown error";
            OrderDataSaved = false;
        }

        public void SetSuccess()
        {
            Error = false;
            ErrorCause = "";
            OrderDataSaved = true;
        }
    }
}
