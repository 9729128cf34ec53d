/*
 * Handles recipe requests from a PLC over OPC UA: three boolean trigger nodes ask to create,
 * update or load a recipe named by an index-name node, and the outcome is written back as a
 * response structure. ValueChanged stores each incoming trigger value. Run acts only when exactly
 * one trigger is true with good quality and its timestamp is new, and it needs Init to have built
 * the data and response layouts first. Create and update read the whole parameter structure from
 * OPC and store it as JSON through RecipeDalManager. Request writes the latest stored JSON back to
 * OPC and re-reads it to verify. Each handled trigger ends with one write of the shared
 * ParameterResponse.
 */
using MES.DAL;
using MES.Managers;
using MES.Models;
using MES.Models.DAL;
using OpcUA.Common;
using Opc.UaFx;
using System.Collections.Generic;

namespace MES.Jobs
{
	/// <summary>
	/// The following offsets from the root node are used in the UaExpert:
	/// 
	///	OPC: "Objects.MES.dataParameterMES.Interface.ToMES.bRequestRecipe" (type Boolean, bool)
	/// UaExpert: "dataParameterMES.Interface.ToMES.bRequestRecipe" //type bool
	///
	///	OPC: "Objects.MES.dataParameterMES.Interface.ToMES.bUpdateRecipe" (type Boolean, bool)
	/// UaExpert: "dataParameterMES.Interface.ToMES.bUpdateRecipe" //type bool
	///
	///	OPC: "Objects.MES.dataParameterMES.Interface.ToMES.bCreateRecipe" (type Boolean, bool)
	/// UaExpert: "dataParameterMES.Interface.ToMES.bCreateRecipe" //type bool
	///
	///	OPC: "Objects.MES.dataParameterMES.Interface.ToMES.sIndexName" (type String, string)
	/// UaExpert: "dataParameterMES.Interface.ToMES.sIndexName" //type string
	///	
	///	OPC: "Objects.MES.dataParameterMES.ParameterData" (multiple items with differing types)
	/// UaExpert: "dataParameterMES.ParameterData..." //multiple items
	///	
	///	OPC: "Objects.MES.dataParameterMES.Interface.FromMES" (multiple items with differing types)
	/// UaExpert: "dataParameterMES.Interface.FromMES..." //multiple items
	/// </summary>
	class ParameterJob : IJob
	{
		/// <summary>
		/// Trigger nodes returned by GetReadTagNames. The index-name node is not among them and is
		/// read directly in Run.
		/// </summary>
		readonly OpcNodeId tagTriggerRequest;
		readonly OpcNodeId tagTriggerUpdate;
		readonly OpcNodeId tagTriggerCreate;
		readonly OpcNodeId tagTriggerDataIndexName;

		/// <summary>
		/// Roots of the parameter data structure and of the response structure; Init resolves them
		/// into ComplexNode layouts.
		/// </summary>
		readonly OpcNodeId tagDataComplex;
		readonly OpcNodeId tagResponseComplex;

		public MachineContext _machineContext;

		/// <summary>
		/// Latest trigger values delivered by ValueChanged; Run reads Value, Quality and Timestamp
		/// from them.
		/// </summary>
		ObcValue<bool> triggerCreate;
		ObcValue<bool> triggerRequest;
		ObcValue<bool> triggerUpdate;

		/// <summary>
		/// Built by Init and null until then. Run and the recipe methods use them without a null
		/// check, so Init must run first.
		/// </summary>
		ComplexNode _complexData = null;
		ComplexNode _complexResponse = null;
		/// <summary>
		/// One response instance reused for every trigger: Run clears it, the handlers set it, and
		/// the finally block in Run writes it.
		/// </summary>
		ParameterResponse _complexResponseWithValues = null;

		/// <summary>
		/// Timestamp of the trigger last acted on. ValueChanged drops changes at or before it, and
		/// Run skips a trigger whose timestamp equals it, so one raised trigger is handled once.
		/// </summary>
		DateTime lastUsedTriggerDateTime = DateTime.MinValue;

		public ParameterJob(MachineContext machineContext)
		{
			_machineContext = machineContext;

			tagTriggerRequest = OpcNodeCache.GetOrCreate(@"""dataParameterMES"".""Interface"".""ToMES"".""bRequestRecipe""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
			tagTriggerUpdate = OpcNodeCache.GetOrCreate(@"""dataParameterMES"".""Interface"".""ToMES"".""bUpdateRecipe""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
			tagTriggerCreate = OpcNodeCache.GetOrCreate(@"""dataParameterMES"".""Interface"".""ToMES"".""bCreateRecipe""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
			tagTriggerDataIndexName = OpcNodeCache.GetOrCreate(@"""dataParameterMES"".""Interface"".""ToMES"".""sIndexName""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
			
			tagDataComplex = OpcNodeCache.GetOrCreate(@"""dataParameterMES"".""ParameterData""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
			tagResponseComplex = OpcNodeCache.GetOrCreate(@"""dataParameterMES"".""Interface"".""FromMES""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
		}

		/// <summary>
		/// With force, both structures are rebuilt; otherwise each is built only while still null.
		/// Cache file names combine the machine Id with a fixed suffix, so each machine and
		/// structure gets its own file; for example, Id 7 gives 7_Parameter_ComplexData.json.
		/// </summary>
		public void Init(bool force = false)
		{
			if(force || _complexData == null)
			{
				var folder = MESConfig.Global.CacheFolder;
				var cacheFilePath = Path.Combine(folder, $"{_machineContext.Config.Id}_Parameter_ComplexData.json");
				_complexData = ComplexNode.CreateFromFileOrOpc(_machineContext.OpcUaManager.Client, tagDataComplex, cacheFilePath);
			}
			if(force || _complexResponse == null)
			{
				var folder = MESConfig.Global.CacheFolder;
				var cacheFilePath = Path.Combine(folder, $"{_machineContext.Config.Id}_Parameter_ComplexResponse.json");
				_complexResponse = ComplexNode.CreateFromFileOrOpc(_machineContext.OpcUaManager.Client, tagResponseComplex, cacheFilePath);
				// The response value set is derived from the response layout with
				// ParameterResponse as its instance type, so its typed flag properties work on it.
				_complexResponseWithValues = ComplexNodeWithValues.CreateFrom(_complexResponse, () => new ParameterResponse(_machineContext));
			}
		}

		/// <summary>
		/// Only the three triggers are subscribed; the index name and the data are read on demand
		/// after a trigger fires.
		/// </summary>
		public IEnumerable<OpcNodeId> GetReadTagNames()
		{
			yield return tagTriggerRequest;
			yield return tagTriggerUpdate;
			yield return tagTriggerCreate;
		}

		public void ValueChanged(ObcValueChange obcValueChange)
		{
			// Changes stamped at or before the last handled trigger are stale and ignored, so a
			// late notification cannot revive a trigger that was already processed.
			if (obcValueChange.TimeStamp <= lastUsedTriggerDateTime)
				return;

			// Nodes are matched by their string form, and a change for any other node is ignored.
			if (obcValueChange.Tag.ValueAsString == tagTriggerCreate.ValueAsString)
				DataManager.TryCastGet(obcValueChange, ref triggerCreate);
			else if (obcValueChange.Tag.ValueAsString == tagTriggerRequest.ValueAsString)
				DataManager.TryCastGet(obcValueChange, ref triggerRequest);
			else if (obcValueChange.Tag.ValueAsString == tagTriggerUpdate.ValueAsString)
				DataManager.TryCastGet(obcValueChange, ref triggerUpdate);
		}

		public void Run()
		{
			var triggerDateTime = DateTime.MinValue;

			// A trigger counts only when its value is true and its quality is good.
			var createValue = triggerCreate.Value && triggerCreate.Quality;
			var requestValue = triggerRequest.Value && triggerRequest.Quality;
			var updateValue = triggerUpdate.Value && triggerUpdate.Quality;

			// Counts the active triggers. triggerDateTime ends up as the timestamp of the last
			// active one, which is the only one when count is 1.
			var count = 0;

			if (createValue)
			{
				triggerDateTime = triggerCreate.Timestamp;
				count++;
			}
			if (requestValue)
			{
				triggerDateTime = triggerRequest.Timestamp;
				count++;
			}
			if (updateValue)
			{
				triggerDateTime = triggerUpdate.Timestamp;
				count++;
			}

			// With create and update both true, count is 2 and nothing happens, not even a
			// response write. With none true, count is 0.
			if (count != 1)
				return; //do not mess up with multiple true values

			if (triggerDateTime == lastUsedTriggerDateTime)
				return; //nothing changed since last use

			// Recorded before the work starts, so a trigger that ends in an error is not retried
			// until its timestamp changes.
			lastUsedTriggerDateTime = triggerDateTime;

			var response = _complexResponseWithValues;
			try
			{
				// Resets all flags so the outcome of the previous trigger does not leak into this
				// one.
				response.Clear();

				//read index name
				if (!_machineContext.OpcUaManager.TryReadNodeValue<string>(tagTriggerDataIndexName, out var indexName, out var readError))
				{
					// The early returns here still pass through finally, which writes this error
					// to OPC.
					response.SetError(readError);
					return;
				}

				if (string.IsNullOrEmpty(indexName))
				{
					response.SetError("No indexName received");
					return;
				}

				//if create -> Create Recipe
				if (createValue)
				{
					// Only one of the three values can be true here because count was 1, so the
					// branch order does not change which handler runs.
					CreateRecipe(indexName, ref response);
				}
				//if update -> Update Recipe
				else if (updateValue)
				{
					UpdateRecipe(indexName, ref response);
				}
				//if request -> get Recipe
				else if (requestValue)
				{
					RequestRecipe(indexName, ref response);
				}
				else
				{
					//Should not happen
					response.SetError("Invalid recipe trigger received in ParameterJob");
				}
			}
			catch (Exception ex)
			{
				// The log gets the stack trace, but the response gets only the message, and only
				// if no handler set an outcome before throwing.
				Log.Error($"Exception when handling recipe: " + ex.Message + " - " + ex.StackTrace, _machineContext);
				if (response.IsEmpty)
					response.SetError("Technical error: " + ex.Message);
			}
			finally
			{
				// Makes sure the PLC always sees a set flag: if no branch set success or error,
				// Unknown error is reported.
				if (response.IsEmpty)
					response.SetError("Unknown error");

				// The write result is discarded; the response is written once per handled trigger
				// whatever the outcome.
				_machineContext.OpcUaManager.TryWriteComplexNode(response, out _);
			}
		}

		/// <summary>
		/// Reads the full parameter structure from OPC and rejects the request if any node failed
		/// to read or a recipe with this index name already exists; otherwise it stores the values
		/// as JSON in a new Recipe row. The OPC read happens before the database context is opened,
		/// so a read failure never touches the database.
		/// </summary>
		private void CreateRecipe(string indexName, ref ParameterResponse response)
		{
			try
			{
				//read data from opc
				var data = ComplexNodeWithValues.ReadFromOpc(_machineContext.OpcUaManager.Client, _complexData, () => new ParameterResponse(_machineContext), out var invalidNodes);
				if (invalidNodes != null && invalidNodes.Count > 0)
				{
					response.SetError("Unable to read data from OPC: " + string.Join(", ", invalidNodes));
					return;
				}

				using (var mesContext = new MesContextManager(_machineContext))
				{
					//test database connection
					var latestRecipe = RecipeDalManager.GetLatest(mesContext, indexName);
					// Any existing recipe under this name blocks creation; changes to it go
					// through UpdateRecipe.
					if (latestRecipe != null)
					{
						response.SetError($"Recipe with IndexName '{indexName}' already exists");
						return;
					}

					//get json data
					var jsonData = data.ToJson();

					//save new recipe dataset
					var recipe = new Recipe()
					{
						IndexName = indexName,
						DataJson = jsonData
					};
					RecipeDalManager.Create(mesContext, recipe);

					// Nothing is persisted until SaveChanges. If it throws, the catch reports the
					// error and the created flag is never set.
					mesContext.SaveChanges();

					response.SetSuccessCreated();
				}
			}
			catch (Exception e)
			{
				if (response.IsEmpty)
					response.SetError("Technical error: " + e.Message);

				Log.Error($"Exception when creating recipe: " + e.Message, _machineContext);
			}
		}

		/// <summary>
		/// Same flow as CreateRecipe, except that the recipe must already exist. The new JSON goes
		/// to RecipeDalManager.Update, and a null result is reported as not found.
		/// </summary>
		private void UpdateRecipe(string indexName, ref ParameterResponse response)
		{
			try
			{
				//read data from opc
				var data = ComplexNodeWithValues.ReadFromOpc(_machineContext.OpcUaManager.Client, _complexData, () => new ParameterResponse(_machineContext), out var invalidNodes);
				if (invalidNodes != null && invalidNodes.Count > 0)
				{
					response.SetError("Unable to read data from OPC: " + string.Join(", ", invalidNodes));
					return;
				}

				using (var mesContext = new MesContextManager(_machineContext))
				{
					//test database connection
					var latestRecipe = RecipeDalManager.GetLatest(mesContext, indexName);
					if (latestRecipe == null)
					{
						response.SetError($"Recipe with IndexName '{indexName}' does not exist");
						return;
					}

					//get json data
					var jsonData = data.ToJson();

					//create new recipe dataset with changed values
					var recipe = RecipeDalManager.Update(mesContext, indexName, jsonData);
					if (recipe == null)
					{
						Log.Error($"Could not update Recipe for IndexName '{indexName}'. Recipe not found.", _machineContext);
						response.SetError($"Could not find Recipe for IndexName '{indexName}'");
						return;
					}

					mesContext.SaveChanges();

					response.SetSuccessUpdated();
				}
			}
			catch (Exception e)
			{
				// Unlike the other handlers, this catch sets the error even if an outcome was
				// already set.
				response.SetError("Technical error: " + e.Message);
				Log.Error($"Exception when updating recipe: " + e.Message, _machineContext);
			}
		}

		/// <summary>
		/// Loads the latest recipe for the index name, writes its values into OPC, then reads them
		/// back and compares them, with up to five write-and-verify passes. After a failed
		/// comparison, the next pass can be narrowed to just the nodes reported as missing.
		/// </summary>
		private void RequestRecipe(string indexName, ref ParameterResponse response)
		{
			try
			{
				using (var mesContext = new MesContextManager(_machineContext))
				{
					//get recipe
					var latestRecipe = RecipeDalManager.GetLatest(mesContext, indexName);
					if (latestRecipe == null)
					{
						response.SetError($"Could not find Recipe for IndexName '{indexName}'");
						return;
					}

					//create dataWithValues from json
					var processDataWithValues = ComplexNodeWithValues.CreateFromJson(latestRecipe.DataJson, _complexData);
					// Local copy, so the narrowing below never changes the shared _complexData
					// layout.
					var complexData = _complexData;
					// Decremented at the top of each pass, so passes run with 4, 3, 2, 1 and 0
					// remaining: at most five writes. On a failing fifth pass, the checks below
					// return an error before the break at the top can be reached.
					var remainingMissingValuesTryouts = 5;
					var dataWrittenToOPCCorrectly = false;
					// Passed to DataEquals and incremented after each comparison, so it runs from
					// 1 to 5.
					var tryCount = 1;
					List<OpcNodeId> missingValuesFromDB = null;
					List<string> listMissingValues = null;

					while (true)
					{
						remainingMissingValuesTryouts--;

						if (remainingMissingValuesTryouts < 0)
							break;

						//write data into opc
						if (!_machineContext.OpcUaManager.TryWriteComplexNode(processDataWithValues, out var invalidNodes))
						{
							response.SetError("Unable write database data into OPC: " + string.Join(", ", invalidNodes));
							return;
						}

						//read data from opc again to check if all values are written into OPC node correctly

						var verifiedDataWithValues = ComplexNodeWithValues.ReadFromOpc(_machineContext.OpcUaManager.Client, complexData, () => new ComplexNodeWithValues(), out invalidNodes);
						if (invalidNodes != null && invalidNodes.Count > 0)
						{
							response.SetError("Unable to read data from OPC: " + string.Join(", ", invalidNodes));
							return;
						}

						//check if values of database entry and values written again into OPC node are the same
						dataWrittenToOPCCorrectly = verifiedDataWithValues.DataEquals(processDataWithValues, out missingValuesFromDB, out listMissingValues, tryCount++, true);
						if (dataWrittenToOPCCorrectly)
						{
							break;
						}

						if (listMissingValues is { Count: > 0 })
						{
							//output missing properties to logfile
							foreach (var item in listMissingValues)
								Log.Error(item, _machineContext);

							//load missing values again and write again to OPC
							if (missingValuesFromDB != null && missingValuesFromDB.Count > 0 && processDataWithValues.Items.Count != missingValuesFromDB.Count)
							{
								processDataWithValues = processDataWithValues.CloneForOpcNodeIds<ComplexNodeWithValues>(missingValuesFromDB);
								complexData = complexData.CloneForOpcNodeIds(missingValuesFromDB);
							}

							// Remaining is 0 on the fifth pass, so a failure there is final.
							if (!(remainingMissingValuesTryouts > 0))
							{
								response.SetError("Unable to write data to OPC. Validation failed.");
								return;
							}
						}

						// Also reached when the comparison failed without listing missing values.
						// In that case the same write is repeated until the fifth pass.
						if (!dataWrittenToOPCCorrectly && !(remainingMissingValuesTryouts > 0))
						{
							response.SetError("Unable to write data to OPC. Validation failed.");
							return;
						}
					}
					// Reached only through the break after a successful comparison.
					response.CreateSuccessRequested();
				}
			}
			catch (Exception e)
			{
				if (response.IsEmpty)
					response.SetError("Technical error: " + e.Message);

				Log.Error($"Exception when getting recipe: " + e.Message, _machineContext);
			}
		}

		/// <summary>
		/// Typed view of the FromMES response structure: four flags and an error text, each
		/// property reading or writing the value of its own node in the underlying value set.
		/// </summary>
		public class ParameterResponse : ComplexNodeWithValues
		{
			readonly OpcNodeId _tagRecipeDataLoaded;
			readonly OpcNodeId _tagRecipeUpdated;
			readonly OpcNodeId _tagRecipeCreate;
			readonly OpcNodeId _tagError;
			readonly OpcNodeId _tagErrorCause;

			readonly MachineContext _machineContext;

			public bool RecipeDataLoaded
			{
				get => GetValueBool(_tagRecipeDataLoaded);
				set => SetValue(_tagRecipeDataLoaded, value);
			}
			public bool RecipeUpdated
			{
				get => GetValueBool(_tagRecipeUpdated);
				set => SetValue(_tagRecipeUpdated, value);
			}
			public bool RecipeCreate
			{
				get => GetValueBool(_tagRecipeCreate);
				set => SetValue(_tagRecipeCreate, value);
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
			/// <summary>
			/// True when no flag is set; ErrorCause is not considered. This lets the finally block
			/// in Run detect that no outcome was chosen.
			/// </summary>
			public bool IsEmpty
			{
				get => !RecipeCreate && !RecipeDataLoaded && !RecipeUpdated && !Error;
			}

			public ParameterResponse(MachineContext machineContext) : base()
			{
				_machineContext = machineContext;
				_tagRecipeDataLoaded = OpcNodeCache.GetOrCreate(@"""dataParameterMES"".""Interface"".""FromMES"".""bRecipeDataLoaded""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
				_tagRecipeUpdated = OpcNodeCache.GetOrCreate(@"""dataParameterMES"".""Interface"".""FromMES"".""bRecipeUpdated""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
				_tagRecipeCreate = OpcNodeCache.GetOrCreate(@"""dataParameterMES"".""Interface"".""FromMES"".""bRecipeCreated""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
				_tagError = OpcNodeCache.GetOrCreate(@"""dataParameterMES"".""Interface"".""FromMES"".""bError""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
				_tagErrorCause = OpcNodeCache.GetOrCreate(@"""dataParameterMES"".""Interface"".""FromMES"".""sErrorCause""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
			}

			/// <summary>
			/// Resets every field; used at the start of Run and by each success setter.
			/// </summary>
			public void Clear()
			{
				Error = false;
				ErrorCause = "";
				RecipeCreate = false;
				RecipeDataLoaded = false;
				RecipeUpdated = false;
			}

			/// <summary>
			/// Logs the message and sets the error with a trimmed message, or Unknown error when
			/// the message is null. It also clears every success flag, so error and success are
			/// never reported together.
			/// </summary>
			public void SetError(string errorMessage)
			{
				Log.Error("ParameterResponse error: " + errorMessage, _machineContext);
				Error = true;
				ErrorCause = errorMessage?.TrimErrorMessage() ?? "Unknown error";
				RecipeCreate = false;
				RecipeDataLoaded = false;
				RecipeUpdated = false;
			}

			/// <summary>
			/// Each success setter clears first, so exactly one flag ends up true.
			/// </summary>
			public void SetSuccessCreated()
			{
				Clear();
				RecipeCreate = true;
			}

			public void SetSuccessUpdated()
			{
				Clear();
				RecipeUpdated = true;
			}

			public void CreateSuccessRequested()
			{
				Clear();
				RecipeDataLoaded = true;
			}
		}
	}
}
