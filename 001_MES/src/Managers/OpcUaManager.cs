/*
 * Init must come first: it stores the machine context that log lines use and builds the client
 * from the configured URI, and before it runs, Connected reads false. AddReadTags subscribes each
 * tag on its own and turns every callback into an ObcValueChange on ValueChanges. That change
 * takes its quality from the read status and its time from the source timestamp, or from the
 * current UTC time when there is none.
 */
using MES.Models;
using Opc.UaFx;
using Opc.UaFx.Client;
using OpcUA.Common;

namespace MES.Managers;

/// <summary>
/// One machine's OPC UA connection: connects, hands every change of the subscribed tags to
/// ValueChanges, and reads and writes single tags and whole structures.
/// </summary>
public class OpcUaManager
{
   private MachineContext? _machineContext;

   public OpcClient Client { get; private set; } = null!;
   public bool Connected => Client?.State == OpcClientState.Connected;

   public event Action<ObcValueChange>? ValueChanges;

   public void Init(MachineContext machineContext)
   {
      _machineContext = machineContext;
      Client = new OpcClient(machineContext.Config.OpcUaConnection.URI);
   }

   public void Connect()
   {
      Client.Connect();
   }

   public void AddReadTags(List<OpcNodeId> tags)
   {
      foreach (OpcNodeId tag in tags)
      {
         Client.SubscribeDataChange(tag, (sender, e) => ValueChanges?.Invoke(new ObcValueChange
         {
            Tag = tag,
            Value = e.Item.Value.Value!,
            Quality = e.Item.Value.Status.IsGood,
            TimeStamp = e.Item.Value.SourceTimestamp ?? DateTime.UtcNow
         }));
      }
   }

   public void WriteTag(OpcNodeId tag, object value)
   {
      OpcStatus status = Client.WriteNode(tag, value);
      // A failed write is only logged, not thrown, so the caller cannot tell it from a success.
      if (!status.IsGood)
         Log.Error($"Failed to write tag '{tag}' with value '{value}': {status.Description}", _machineContext);
   }

   public bool TryWriteComplexNode(ComplexNodeWithValues complexNode, out List<string>? errors)
   {
      return complexNode.TryWriteToOpc(Client, out errors);
   }

   public bool TryReadNodeValue<T>(OpcNodeId tag, out T value, out string error)
   {
      OpcValue read = Client.ReadNode(tag);
      if (read.Status.IsGood && read.Value is T typedValue)
      {
         value = typedValue;
         error = "";
         return true;
      }

      value = default!;
      // The error message tells a bad read status apart from a good read that holds the wrong
      // type.
      error = read.Status.IsGood
         ? $"Tag '{tag}' holds a {read.DataType}, not a {typeof(T).Name}"
         : $"Unable to read tag '{tag}': {read.Status.Description}";
      return false;
   }
}
