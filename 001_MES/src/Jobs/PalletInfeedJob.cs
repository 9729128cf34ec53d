/*
 * Links a PLC pallet infeed handshake over OPC UA to the MES database. The constructor resolves
 * three groups of tags: the trigger, the pallet ID and unloaded-part-count data tags, and the
 * FromMES response structure. Init must run before Run so that the response template and its typed
 * wrapper exist. ValueChanged records the latest trigger sample, and Run reacts once per new true,
 * good-quality timestamp by calling FinishPalletInfeed. FinishPalletInfeed reads the two data
 * tags, stores a PalletInfeed row and writes a success or error response back to the PLC.
 */
using MES.DAL;
using MES.Managers;
using MES.Models;
using MES.Models.DAL;
using Opc.UaFx;
using OpcUA.Common;

namespace MES.Jobs
{
    internal class PalletInfeedJob : IJob
    {
        /// <summary>
        /// This is the only tag GetReadTagNames yields, so it is the only value ValueChanged acts
        /// on; the data tags are read on demand in FinishPalletInfeed.
        /// </summary>
        private readonly OpcNodeId tagTrigger;

        private readonly OpcNodeId tagDataPalletId;
        private readonly OpcNodeId tagDataAmountOfUnloadedParts;

        /// <summary>
        /// Root of the FromMES structure; its layout is loaded in Init and the whole structure is
        /// written back after each handled trigger.
        /// </summary>
        private readonly OpcNodeId tagResponseComplex;

        private readonly MachineContext _machineContext;

        public PalletInfeedJob(MachineContext machineContext)
        {
            _machineContext = machineContext;

            tagTrigger = OpcNodeCache.GetOrCreate("\"dataInfeedPalletMes\".\"Interface\".\"ToMES\".\"bPalletInfoAvailable\"",
                _machineContext.Config.OpcUaConnection.NamespaceIndex);

            tagDataPalletId = OpcNodeCache.GetOrCreate("\"dataInfeedPalletMes\".\"Interface\".\"ToMES\".\"sPalletID\"",
                _machineContext.Config.OpcUaConnection.NamespaceIndex);
            tagDataAmountOfUnloadedParts = OpcNodeCache.GetOrCreate("\"dataInfeedPalletMes\".\"Interface\".\"ToMES\".\"iAmountOfUnloadedParts\"",
                _machineContext.Config.OpcUaConnection.NamespaceIndex);

            tagResponseComplex = OpcNodeCache.GetOrCreate("\"dataInfeedPalletMes\".\"Interface\".\"FromMES\"",
                _machineContext.Config.OpcUaConnection.NamespaceIndex);
        }

        /// <summary>
        /// Structure template and the typed wrapper over it that FinishPalletInfeed fills and
        /// writes; both stay null until Init runs.
        /// </summary>
        ComplexNode _complexResponse = null;
        PalletInfeedResponse _complexResponseWithValues = null;
        /// <summary>
        /// A null template causes the first load, and force reloads it even when present; the cache
        /// file name includes the machine id, so each machine keeps its own file.
        /// </summary>
        public void Init(bool force = false)
        {
            if (force || _complexResponse == null)
            {
                var folder = MESConfig.Global.CacheFolder;

                var cacheFileResponse = Path.Combine(folder, $"{_machineContext.Config.Id}_PalletInfeed_ComplexResponse.json");
                _complexResponse = ComplexNode.CreateFromFileOrOpc(_machineContext.OpcUaManager.Client, tagResponseComplex, cacheFileResponse);
                _complexResponseWithValues = ComplexNodeWithValues.CreateFrom(_complexResponse, () => new PalletInfeedResponse(_machineContext));
            }
        }

        public IEnumerable<OpcNodeId> GetReadTagNames()
        {
            yield return tagTrigger;
        }

        /// <summary>
        /// Latest trigger sample and the timestamp of the last trigger acted on; ValueChanged and
        /// Run both compare against that timestamp so one trigger is processed once.
        /// </summary>
        ObcValue<bool> trigger;
        DateTime lastUsedTriggerDateTime;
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

            // A trigger that stays true with an unchanged timestamp is not handled again; only a
            // sample with a different timestamp starts another infeed.
            if (trigger.Timestamp == lastUsedTriggerDateTime)
                return;

            // Recorded before processing, so a trigger whose processing throws is still treated as
            // used and is not retried.
            lastUsedTriggerDateTime = trigger.Timestamp;

            FinishPalletInfeed();
        }

        private void FinishPalletInfeed()
        {
            var complexResponse = _complexResponseWithValues;
            try
            {
                // Drops the flags from the previous trigger so IsEmpty is true until this run sets
                // a result.
                complexResponse.Clear();
                using (var mesDb = new MesContextManager(_machineContext))
                {
                    if (!_machineContext.OpcUaManager.TryReadNodeValue(tagDataPalletId, out string palletId, out var error))
                    {
                        complexResponse.SetError(error);
                        return;
                    }
                    // Read as a 16-bit integer; because the pallet ID check comes after both
                    // reads, a failed count read is reported ahead of an empty ID.
                    if (!_machineContext.OpcUaManager.TryReadNodeValue(tagDataAmountOfUnloadedParts, out short amountOfUnloadedPartsInt16, out error))
                    {
                        complexResponse.SetError(error);
                        return;
                    }
                    if (string.IsNullOrEmpty(palletId))
                    {
                        complexResponse.SetError("No Pallet ID was set");
                        return;
                    }

                    var pallet = new Models.DAL.PalletInfeed
                    {
                        PalletID = palletId,
                        AmountOfUnloadedParts = amountOfUnloadedPartsInt16,
                    };

                    // The row is persisted only by SaveChanges, and success is reported only after
                    // that returns.
                    PalletInFeedDalManager.Create(mesDb, pallet);
                    mesDb.SaveChanges();

                    complexResponse.SetSuccess();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception when getting order: " + ex.Message, _machineContext);
                // Keeps a result that is already set; for example, if SetSuccess ran and disposing
                // the context threw, the PLC still receives success.
                if (complexResponse.IsEmpty)
                    complexResponse.SetError("Technical error: " + ex.Message);
            }
            finally
            {
                // Ensures the PLC never gets a response with both flags false; the write then
                // happens on every path, early returns included.
                if (complexResponse.IsEmpty)
                    complexResponse.SetError("Unknown error");
                _machineContext.OpcUaManager.TryWriteComplexNode(complexResponse, out _);
            }
        }



        /// <summary>
        /// Typed view of the FromMES structure. Clear, SetError and SetSuccess each assign both
        /// flags, keeping PalletInfoStored and Error from being true together.
        /// </summary>
        private class PalletInfeedResponse : ComplexNodeWithValues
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

            public bool IsEmpty => !PalletInfoStored && !Error;

            public PalletInfeedResponse(MachineContext machineContext)
            {
                _machineContext = machineContext;

                _tagPalletInfoStored = OpcNodeCache.GetOrCreate("\"dataInfeedPalletMes\".\"Interface\".\"FromMES\".\"bPalletInfoStored\"",
                    _machineContext.Config.OpcUaConnection.NamespaceIndex);

                _tagError = OpcNodeCache.GetOrCreate("\"dataInfeedPalletMes\".\"Interface\".\"FromMES\".\"bError\"",
                    _machineContext.Config.OpcUaConnection.NamespaceIndex);
                _tagErrorCause = OpcNodeCache.GetOrCreate("\"dataInfeedPalletMes\".\"Interface\".\"FromMES\".\"sErrorCause\"",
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
                Log.Error("PalletInfeedResponse error: " + errorMessage, _machineContext);
                Error = true;
                // A null message becomes "Unknown error"; otherwise the text passes through
                // TrimErrorMessage before it reaches the string tag.
                ErrorCause = errorMessage?.TrimErrorMessage() ?? "Unknown error";

                PalletInfoStored = false;
            }

            public void SetSuccess()
            {
                Error = false;
                ErrorCause = "";

                PalletInfoStored = true;
            }
        }
    }
}
