/*
 * Stores one process data record per stem RFID when the PLC raises a single trigger node over OPC
 * UA. ValueChanged keeps the latest trigger value. Run calls CreateProcessData for each new true
 * trigger with good quality, once Init has built the data and response layouts. That method reads
 * the whole ProcessData structure and takes the stem RFID from it. It rejects an empty or already
 * stored ID, saves the structure as JSON through ProcessDataDalManager, and always ends by writing
 * the shared ProcessResponse back to OPC.
 */
using MES.DAL;
using MES.Managers;
using MES.Models;
using MES.Models.DAL;
using OpcUA.Common;
using Opc.UaFx;

namespace MES.Jobs
{
	/// <summary>
	/// The following offsets from the root node are used in the UaExpert:
	/// 
	///	OPC: "Objects.MES.dataProcessDataMES.Interface.ToMES.bProcessInfoAvailable" (type Boolean, bool)
	/// UaExpert: "dataProcessDataMES.Interface.ToMES.bProcessInfoAvailable" //type bool
	///	
	///	OPC: "Objects.MES.dataProcessDataMES.ProcessData" (multiple items with differing types)
	/// UaExpert: "dataProcessDataMES.ProcessData..." //multiple items
	///	
	///	OPC: "Objects.MES.dataProcessDataMES.Interface.FromMES" (multiple items with differing types)
	/// UaExpert: "dataProcessDataMES.Interface.FromMES..." //multiple items
	/// </summary>
	class ProcessJob : IJob
	{
		readonly OpcNodeId tagTrigger;

		readonly OpcNodeId tagDataComplex;
		readonly OpcNodeId tagResponseComplex;

		readonly MachineContext _machineContext;

		ObcValue<bool> trigger;

		ComplexNode _complexData = null;
		ComplexNode _complexResponse = null;
		/// <summary>
		/// Reused for every trigger: cleared at the start of each CreateProcessData and written in
		/// its finally block.
		/// </summary>
		ProcessResponse _complexResponseWithValues = null;

		/// <summary>
		/// Timestamp of the trigger last acted on. Stale changes are dropped in ValueChanged, and a
		/// repeated timestamp is skipped in Run.
		/// </summary>
		private DateTime lastUsedTriggerDateTime = DateTime.MinValue;

		public ProcessJob(MachineContext machineContext)
		{
			_machineContext = machineContext;

			tagTrigger = OpcNodeCache.GetOrCreate(@"""dataProcessDataMES"".""Interface"".""ToMES"".""bProcessInfoAvailable""", _machineContext.Config.OpcUaConnection.NamespaceIndex);

			tagDataComplex = OpcNodeCache.GetOrCreate(@"""dataProcessDataMES"".""ProcessData""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
			tagResponseComplex = OpcNodeCache.GetOrCreate(@"""dataProcessDataMES"".""Interface"".""FromMES""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
		}

		/// <summary>
		/// Builds each layout when forced or still null. Cache files are named per machine Id; for
		/// example, Id 7 gives 7_Process_ComplexData.json.
		/// </summary>
		public void Init(bool force)
		{
			if (force || _complexData == null)
			{
				var folder = MESConfig.Global.CacheFolder;
				var cacheFilePath = Path.Combine(folder, $"{_machineContext.Config.Id}_Process_ComplexData.json");
				_complexData = ComplexNode.CreateFromFileOrOpc(_machineContext.OpcUaManager.Client, tagDataComplex, cacheFilePath);
			}
			if (force || _complexResponse == null)
			{
				var folder = MESConfig.Global.CacheFolder;
				var cacheFilePath = Path.Combine(folder, $"{_machineContext.Config.Id}_Process_ComplexResponse.json");
				_complexResponse = ComplexNode.CreateFromFileOrOpc(_machineContext.OpcUaManager.Client, tagResponseComplex, cacheFilePath);
				_complexResponseWithValues = ComplexNodeWithValues.CreateFrom(_complexResponse, () => new ProcessResponse(_machineContext));
			}
		}

		public IEnumerable<OpcNodeId> GetReadTagNames()
		{
			yield return tagTrigger;
		}

		public void ValueChanged(ObcValueChange obcValueChange)
		{
			// Ignores changes at or before the last handled trigger, so a delayed notification
			// cannot fire it again.
			if (obcValueChange.TimeStamp <= lastUsedTriggerDateTime)
				return;

			if (obcValueChange.Tag.ValueAsString == tagTrigger.ValueAsString)
				DataManager.TryCastGet(obcValueChange, ref trigger);
		}

		public void Run()
		{
			// Acts once per trigger timestamp. The timestamp is stored before the work, so a
			// failing attempt is not repeated until the PLC raises the trigger with a new
			// timestamp.
			if (trigger.Value && trigger.Quality && trigger.Timestamp != lastUsedTriggerDateTime)
			{
				lastUsedTriggerDateTime = trigger.Timestamp;
				CreateProcessData();
			}
		}

		private void CreateProcessData()
		{
			var response = _complexResponseWithValues;
			response.Clear();

			try
			{
				//Get data from Plc/Opc
				using (var mesContext = new MesContextManager(_machineContext))
				{

					// Read into ProcessOpcData so the stem RFID is available as a typed property.
					// Any node that fails to read aborts the save, and its id is listed in the
					// error text.
					var processData = ComplexNodeWithValues.ReadFromOpc(_machineContext.OpcUaManager.Client, _complexData, () => new ProcessOpcData(_machineContext), out var invalidNodes);
					if (invalidNodes != null && invalidNodes.Count > 0)
					{
						response.SetError("Unable to read data from OPC: " + string.Join(", ", invalidNodes));
						return;
					}
					var stemRfId = processData.StemRfId;

					// An empty or missing ID is rejected because it is the key of the stored
					// record.
					if (string.IsNullOrEmpty(stemRfId))
					{
						response.SetError("Stem Rf ID not set");
						return;
					}

					//check database connection
					var dbProcessData = ProcessDataDalManager.GetByStemRfId(mesContext, stemRfId);
					// A record already returned for this ID blocks the save, so the existing data
					// is never overwritten here.
					if (dbProcessData != null)
					{
						response.SetError($"Process data for Stem Rf ID '{stemRfId}' alread exists");
						return;
					}

					//save new dataset (only if stem rf id does not already exist
					var newProcessData = new ProcessData()
					{
						StemRfId = stemRfId,
						DataJson = processData.ToJson()
					};
					ProcessDataDalManager.Create(mesContext, newProcessData);

					// The new row is persisted only here. A failure goes to the catch, which keeps
					// any error already set.
					mesContext.SaveChanges();

					response.SetSuccess();
				}
			}
			catch (Exception e)
			{
				Log.Error($"Exception when creating process data: " + e.Message, _machineContext);
				if (response.IsEmpty)
					response.SetError("Technical error: " + e.Message);
			}
			finally
			{
				// Makes sure a flag is always set before the single response write to OPC.
				if (response.IsEmpty)
					response.SetError("Unknown error");

				_machineContext.OpcUaManager.TryWriteComplexNode(response, out _);
			}
		}

		/// <summary>
		/// Typed view over the ProcessData value set that exposes the stem RFID node as a string.
		/// </summary>
		class ProcessOpcData : ComplexNodeWithValues
		{
			readonly OpcNodeId _tagStemRfId;

			readonly MachineContext _machineContext;

			public string StemRfId
			{
				get => GetValueString(_tagStemRfId);
				set => SetValue(_tagStemRfId, value);
			}

			public ProcessOpcData(MachineContext machineContext) : base()
			{
				_machineContext = machineContext;
				_tagStemRfId = OpcNodeCache.GetOrCreate(@"""dataProcessDataMES"".""ProcessData"".""sStemRfID""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
			}
		}

		/// <summary>
		/// Typed view of the FromMES structure: a stored flag, an error flag and an error text.
		/// </summary>
		class ProcessResponse : ComplexNodeWithValues
		{
			readonly OpcNodeId _tagProcessInfoStored;

			readonly OpcNodeId _tagError;
			readonly OpcNodeId _tagErrorCause;
			readonly MachineContext _machineContext;

			public bool ProcessInfoStored
			{
				get => GetValueBool(_tagProcessInfoStored);
				set => SetValue(_tagProcessInfoStored, value);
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
			public bool IsEmpty
			{
				// True when neither flag is set; ErrorCause is ignored.
				get => !(Error || ProcessInfoStored);
			}

			public ProcessResponse(MachineContext machineContext) : base()
			{
				_machineContext = machineContext;
				_tagProcessInfoStored = OpcNodeCache.GetOrCreate(@"""dataProcessDataMES"".""Interface"".""FromMES"".""bProcessInfoStored""", _machineContext.Config.OpcUaConnection.NamespaceIndex);

				_tagError = OpcNodeCache.GetOrCreate(@"""dataProcessDataMES"".""Interface"".""FromMES"".""bError""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
				_tagErrorCause = OpcNodeCache.GetOrCreate(@"""dataProcessDataMES"".""Interface"".""FromMES"".""sErrorCause""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
			}

			/// <summary>
			/// Returns itself so calls can be chained; CreateProcessData ignores the return value.
			/// </summary>
			public ProcessResponse Clear()
			{
				Error = false;
				ErrorCause = "";
				ProcessInfoStored = false;

				return this;
			}

			/// <summary>
			/// Logs the message, trims it or falls back to Unknown error for null, and clears the
			/// stored flag, so success and error are never set together.
			/// </summary>
			public void SetError(string errorMessage)
			{
				Log.Error("ProcessResponse error: " + errorMessage, _machineContext);
				Error = true;
				ErrorCause = errorMessage?.TrimErrorMessage() ?? "Unknown error";
				ProcessInfoStored = false;
			}

			/// <summary>
			/// Resets the error fields itself instead of calling Clear, with the same result: only
			/// ProcessInfoStored is true.
			/// </summary>
			public void SetSuccess()
			{
				Error = false;
				ErrorCause = "";
				ProcessInfoStored = true;
			}
		}
	}
}
