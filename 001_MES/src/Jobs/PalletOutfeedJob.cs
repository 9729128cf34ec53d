/*
 * Records pallets leaving the line in the MES database when the PLC raises its outfeed flag over
 * OPC UA. ValueChanged keeps the latest trigger sample, and Run acts once per new true,
 * good-quality timestamp. FinishPalletOutfeed then writes a FromMES response on every path. The
 * ToMES data is read as one structure through a PalletOutfeedData wrapper built on a template
 * loaded in Init, and it is validated before a database context is opened. Init must have loaded
 * both the data and response templates before the first triggered Run.
 */
using MES.DAL;
using MES.Managers;
using MES.Models;
using Opc.UaFx;
using OpcUA.Common;
using System;

namespace MES.Jobs
{
    internal class PalletOutfeedJob : IJob
    {
        /// <summary>
        /// The trigger flag is the only subscribed tag; tagTriggerDataComplex is the ToMES
        /// structure that holds it, read in full only when the trigger fires.
        /// </summary>
        private readonly OpcNodeId tagTrigger;
        private readonly OpcNodeId tagTriggerDataComplex;

        private readonly OpcNodeId tagResponseComplex;

        private readonly MachineContext _machineContext;

        public PalletOutfeedJob(MachineContext machineContext)
        {
            _machineContext = machineContext;

            tagTrigger = OpcNodeCache.GetOrCreate("\"dataOufeedPalletMes\".\"Interface\".\"ToMES\".\"bPalletInfoAvailable\"",
                _machineContext.Config.OpcUaConnection.NamespaceIndex);

            tagTriggerDataComplex = OpcNodeCache.GetOrCreate("\"dataOufeedPalletMes\".\"Interface\".\"ToMES\"",
                _machineContext.Config.OpcUaConnection.NamespaceIndex);

            tagResponseComplex = OpcNodeCache.GetOrCreate("\"dataOufeedPalletMes\".\"Interface\".\"FromMES\"",
                _machineContext.Config.OpcUaConnection.NamespaceIndex);
        }


        /// <summary>
        /// Templates for the ToMES and FromMES structures plus the typed response wrapper; all of
        /// them are null until Init.
        /// </summary>
        ComplexNode _complexData = null;
        ComplexNode _complexResponse = null;
        PalletOutfeedResponse _complexResponseWithValues = null;
        /// <summary>
        /// Each template is checked on its own, so a non-forced call loads only whichever one is
        /// still null, while force reloads both.
        /// </summary>
        public void Init(bool force = false)
        {
            if (force || _complexData == null)
            {
                var folder = MESConfig.Global.CacheFolder;
                var cacheFileData = Path.Combine(folder, $"{_machineContext.Config.Id}_PalletOutfeed_ComplexData.json");
                _complexData = ComplexNode.CreateFromFileOrOpc(_machineContext.OpcUaManager.Client, tagTriggerDataComplex, cacheFileData);
            }
            if (force || _complexResponse == null)
            {
                var folder = MESConfig.Global.CacheFolder;

                var cacheFileResponse = Path.Combine(folder, $"{_machineContext.Config.Id}_PalletOutfeed_ComplexResponse.json");
                _complexResponse = ComplexNode.CreateFromFileOrOpc(_machineContext.OpcUaManager.Client, tagResponseComplex, cacheFileResponse);
                _complexResponseWithValues = ComplexNodeWithValues.CreateFrom(_complexResponse, () => new PalletOutfeedResponse(_machineContext));
            }
        }

        public IEnumerable<OpcNodeId> GetReadTagNames()
        {
            yield return tagTrigger;
        }

        ObcValue<bool> trigger;
        DateTime lastUsedTriggerDateTime;
        /// <summary>
        /// Samples stamped at or before the last handled trigger are dropped, so a late
        /// notification cannot replace the stored sample with an older one.
        /// </summary>
        public void ValueChanged(ObcValueChange obcValueChange)
        {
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

            // Same timestamp means the same trigger; a flag left true does not create a second
            // outfeed record.
            if (trigger.Timestamp == lastUsedTriggerDateTime)
                return;

            // Set before processing, so a trigger whose processing throws is not picked up again
            // by the next Run.
            lastUsedTriggerDateTime = trigger.Timestamp;

            FinishPalletOutfeed();
        }

        private void FinishPalletOutfeed()
        {
            var complexResponse = _complexResponseWithValues;
            try
            {
                // Resets flags from the previous trigger so IsEmpty reflects only this run.
                complexResponse.Clear();

                // Reads the whole ToMES structure through the template into a fresh
                // PalletOutfeedData; read problems come back as an error list rather than as an
                // exception.
                var data = ComplexNodeWithValues.ReadFromOpc(_machineContext.OpcUaManager.Client, _complexData, () => new PalletOutfeedData(_machineContext), out var dataFetchingError);
                if (dataFetchingError != null && dataFetchingError.Count > 0)
                {
                    // Example: errors "A" and "B" produce "Unable to read data from OPC: A, B",
                    // which SetError then passes through TrimErrorMessage.
                    complexResponse.SetError("Unable to read data from OPC: " + string.Join(", ", dataFetchingError));
                    return;
                }

                var orderNumber = data.OrderNumber;
                var palletId = data.PalletID;
                var quantityWeldedValves = data.QuantityWeldedValves;
                var variantName = data.VariantName;

                // Only the pallet ID is checked; order number, variant name and quantity are
                // stored as read, including empty strings or zero.
                if (string.IsNullOrEmpty(palletId))
                {
                    complexResponse.SetError("No Pallet ID was set");
                    return;
                }

                var pallet = new Models.DAL.PalletOutfeed
                {
                    OrderNumber = orderNumber,

                    PalletID = palletId,
                    QuantityWeldedValves = quantityWeldedValves,
                    VariantName = variantName,
                };

                // The context is opened only after validation passes, and it is disposed before
                // the finally block writes the response.
                using (var mesDb = new MesContextManager(_machineContext))
                {
                    PalletOutFeedDalManager.Create(mesDb, pallet);
                    mesDb.SaveChanges();

                    complexResponse.SetSuccess();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception when saving Finished pallet Outfeed: " + ex.Message, _machineContext);
                // Keeps a result that is already set, so an exception thrown after SetSuccess
                // still leaves success as the reported outcome.
                if (complexResponse.IsEmpty)
                    complexResponse.SetError("Technical error: " + ex.Message);
            }
            finally
            {
                // Every path, including the early returns above, ends with exactly one write of a
                // response that has one of its two flags set.
                if (complexResponse.IsEmpty)
                    complexResponse.SetError("Unknown error");
                _machineContext.OpcUaManager.TryWriteComplexNode(complexResponse, out _);
            }
        }

        /// <summary>
        /// Typed view of the ToMES data, with each property mapped to one member tag. This job only
        /// uses the getters, after ReadFromOpc has filled the values.
        /// </summary>
        private class PalletOutfeedData : ComplexNodeWithValues
        {
            private readonly OpcNodeId _tagPalletID;
            private readonly OpcNodeId _tagQuantityWeldedValves;
            private readonly OpcNodeId _tagVariantName;
            private readonly OpcNodeId _tagOrderNumber;

            private readonly MachineContext _machineContext;

            public PalletOutfeedData(MachineContext machineContext)
            {
                _machineContext = machineContext;

                _tagPalletID = OpcNodeCache.GetOrCreate("\"dataOufeedPalletMes\".\"Interface\".\"ToMES\".\"sPalletID\"",
                    _machineContext.Config.OpcUaConnection.NamespaceIndex);
                _tagQuantityWeldedValves = OpcNodeCache.GetOrCreate("\"dataOufeedPalletMes\".\"Interface\".\"ToMES\".\"iQuantityWeldedValves\"",
                    _machineContext.Config.OpcUaConnection.NamespaceIndex);
                _tagVariantName = OpcNodeCache.GetOrCreate("\"dataOufeedPalletMes\".\"Interface\".\"ToMES\".\"sVariantName\"",
                    _machineContext.Config.OpcUaConnection.NamespaceIndex);
                _tagOrderNumber = OpcNodeCache.GetOrCreate("\"dataOufeedPalletMes\".\"Interface\".\"ToMES\".\"sOrderNumber\"",
                    _machineContext.Config.OpcUaConnection.NamespaceIndex);
            }

            public string PalletID
            {
                get => GetValueString(_tagPalletID);
                set => SetValue(_tagPalletID, value);
            }
            /// <summary>
            /// Read as a 16-bit integer and assigned unchanged to QuantityWeldedValves on the
            /// PalletOutfeed row.
            /// </summary>
            public short QuantityWeldedValves
            {
                get => GetValueInt16(_tagQuantityWeldedValves);
                set => SetValue(_tagQuantityWeldedValves, value);
            }
            public string VariantName
            {
                get => GetValueString(_tagVariantName);
                set => SetValue(_tagVariantName, value);
            }
            public string OrderNumber
            {
                get => GetValueString(_tagOrderNumber);
                set => SetValue(_tagOrderNumber, value);
            }
        }

        /// <summary>
        /// Typed view of the FromMES structure. Clear, SetError and SetSuccess each assign both
        /// flags, so PalletInfoStored and Error are never both true after any of them.
        /// </summary>
        private class PalletOutfeedResponse : ComplexNodeWithValues
        {
            private readonly OpcNodeId _tagPalletInfoStored;
            
            private readonly OpcNodeId _tagError;
            private readonly OpcNodeId _tagErrorCause;

            private readonly MachineContext _machineContext;

            public bool PalletInfoStored
            {
                get => GetValueBool(_tagPalletInfoStored);
                set => SetValue(_tagPalletInfoStored, value);
            }
            public bool Error
            {
                get => GetValueBool(_tagError);
                set => SetValue(_tagError, value);
            }
            public string? ErrorCause
            {
                get => GetValueString(_tagErrorCause);
                set => SetValue(_tagErrorCause, value);
            }

            /// <summary>
            /// True only while neither flag is set, which is how the catch and finally blocks tell
            /// that no outcome has been chosen yet.
            /// </summary>
            public bool IsEmpty => !PalletInfoStored && !Error;

            public PalletOutfeedResponse(MachineContext machineContext)
            {
                _machineContext = machineContext;

                _tagPalletInfoStored = OpcNodeCache.GetOrCreate("\"dataOufeedPalletMes\".\"Interface\".\"FromMES\".\"bPalletInfoStored\"",
                    _machineContext.Config.OpcUaConnection.NamespaceIndex);

                _tagError = OpcNodeCache.GetOrCreate("\"dataOufeedPalletMes\".\"Interface\".\"FromMES\".\"bError\"",
                    _machineContext.Config.OpcUaConnection.NamespaceIndex);
                _tagErrorCause = OpcNodeCache.GetOrCreate("\"dataOufeedPalletMes\".\"Interface\".\"FromMES\".\"sErrorCause\"",
                    _machineContext.Config.OpcUaConnection.NamespaceIndex);
            }

            public void Clear()
            {
                Error = false;
                ErrorCause = "";

                PalletInfoStored = false;
            }

            public void SetError(string errorMessage)
            {
                Log.Error("PalletOutfeedResponse error: " + errorMessage, _machineContext);
                Error = true;
                // A null message becomes "Unknown error"; otherwise the text passes through
                // TrimErrorMessage before it goes to the string tag.
                ErrorCause = errorMessage?.TrimErrorMessage() ?? "Unknown error";

                PalletInfoStored = false;
            }

            /// <summary>
            /// Also clears the error fields, so a success after an earlier error leaves no stale
            /// cause for the PLC to read.
            /// </summary>
            public void SetSuccess()
            {
                Error = false;
                ErrorCause = "";

                PalletInfoStored = true;
            }
        }
    }
}
