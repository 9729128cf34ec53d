/*
 * Discovers the leaf variables under an OPC UA node by browsing breadth-first, records each one's
 * id and supported scalar type, and caches that list as JSON on disk. A second model pairs each of
 * those ids with a value. The values come from type defaults, from one batch read through the
 * client, or from JSON, whose raw elements are converted back using each item's type. Value sets
 * can be written back in one batch, compared with another set, and read or set per node id by
 * typed protected helpers for subclasses. Both item classes keep a JSON-ignored OpcNodeId, rebuilt
 * from two serialized parts once both are set.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

using Opc.UaFx;
using Opc.UaFx.Client;

namespace OpcUA.Common;

/// <summary>
/// Holds the leaf variables found under one node with their types, as the stored description of
/// what a value set contains.
/// </summary>
public class ComplexNode
{
    public List<ComplexNodeItem> Items { get; set; } = new List<ComplexNodeItem>();

    public ComplexNode()
    {
    }

    /// <summary>
    /// Uses default serializer options, so the output is compact, unlike the indented JSON of
    /// ComplexNodeWithValues.
    /// </summary>
    public string ToJson()
    {
        return System.Text.Json.JsonSerializer.Serialize(this);
    }

    /// <summary>
    /// Returns null when the JSON is the literal null; malformed JSON makes the serializer throw a
    /// JsonException.
    /// </summary>
    public static ComplexNode? CreateFromJson(string json)
    {
        return System.Text.Json.JsonSerializer.Deserialize<ComplexNode>(json);
    }

    /// <summary>
    /// Nodes that have children are only expanded, and nodes with none are read once just to learn
    /// their data type. Leaves that cannot be read or have an unsupported type are logged and
    /// skipped, so the result can hold fewer items than there are leaves, or none.
    /// </summary>
    public static ComplexNode CreateFromOpc(OpcClient client, OpcNodeId node)
    {
        OpcNodeInfo startNode = client.BrowseNode(node);

        var complexNode = new ComplexNode();

        // Breadth-first order fixes the order of Items: if the start node has a leaf A and a
        // folder B holding leaf C, the items are A then C.
        Queue<OpcNodeInfo> queue = new Queue<OpcNodeInfo>();
        queue.Enqueue(startNode);
        while (queue.Count > 0)
        {
            var nodeInfo = queue.Dequeue();

            // Enqueueing and counting in the same loop decides whether the node is a leaf while
            // its children are enumerated only once.
            int childrenCount = 0;
            foreach (var child in nodeInfo.Children())
            {
                queue.Enqueue(child);
                childrenCount++;
            }
            if (childrenCount == 0)
            {
                // this is something we can read
                var anyReadValue = client.ReadNode(nodeInfo.NodeId);
                // Only the DataType of the read result is kept; the value itself is discarded.
                if (anyReadValue == null)
                {
                    Console.WriteLine($"Failed to read value from: {nodeInfo.NodeId}");
                    continue;
                }

                var complexNodeItem = new ComplexNodeItem(nodeInfo.NodeId, anyReadValue.DataType);
                // Unknown means the data type is not one of the eight that
                // OpcDataTypeToComplexItemType maps.
                if (complexNodeItem.Type == ComplexItemType.Unknown)
                {
                    Console.Error.WriteLine($"Unknown tag type: {nodeInfo.NodeId}: {anyReadValue.DataType}");
                    continue;
                }

                complexNode.Items.Add(complexNodeItem);
                Console.WriteLine(complexNodeItem);
            }
        }

        return complexNode;
    }

    /// <summary>
    /// Any exception from reading or parsing is swallowed and reported as false with complexNode
    /// left null; true only when a non-null node was parsed.
    /// </summary>
    public static bool TryCreateFromFile(string filePath, out ComplexNode? complexNode)
    {
        complexNode = null;
        try
        {
            if (!File.Exists(filePath))
                return false;

            string json = File.ReadAllText(filePath);
            complexNode = ComplexNode.CreateFromJson(json);

            return complexNode != null;
        }
        catch (Exception)
        {
        }

        return false;
    }

    /// <summary>
    /// Keeps the order of this.Items rather than the order of the list, and shares the item objects
    /// instead of copying them. Ids with no matching item are ignored, and two items with the same
    /// id are both kept.
    /// </summary>
    public ComplexNode CloneForOpcNodeIds(List<OpcNodeId> opcNodeIdsToClone)
    {
        var cloned = new ComplexNode();
        HashSet<OpcNodeId> needToClone = opcNodeIdsToClone.ToHashSet();

        foreach (var item in this.Items)
        {
            if (needToClone.Contains(item.NodeId))
            {
                cloned.Items.Add(item);
            }
        }

        return cloned;
    }

    /// <summary>
    /// A readable cache file is returned as it is, and tag is consulted only when the file is
    /// missing or does not parse. After a browse the cache is rewritten, and a failed write is
    /// ignored so the browsed result is still returned.
    /// </summary>
    public static ComplexNode CreateFromFileOrOpc(OpcClient client, OpcNodeId tag, string cacheFilePath)
    {
        if (TryCreateFromFile(cacheFilePath, out ComplexNode complexNode))
            return complexNode;

        complexNode = ComplexNode.CreateFromOpc(client, tag);
        var json = complexNode.ToJson();
        try
        {
            File.WriteAllText(cacheFilePath, json);
        }
        catch
        {
        }
        return complexNode;
    }
}

/// <summary>
/// Stores the node id as two serializable parts plus the item's type; the OpcNodeId itself is not
/// written to JSON.
/// </summary>
public class ComplexNodeItem
{
    /// <summary>
    /// Public fields are not serialized by System.Text.Json with default options, so JSON carries
    /// only NodeIdValue, NodeIdNamespaceIndex and Type.
    /// </summary>
    public string? _nodeIdValue = null;
    public int? _nodeIdNamespaceIndex = null;

    /// <summary>
    /// The getter reads from the built NodeId rather than from the field, so it reflects the id
    /// only after both parts have been set.
    /// </summary>
    public string? NodeIdValue
    {
        get => NodeId.ValueAsString;
        // The deserializer sets the two parts one after the other, and the id is built when the
        // second of them arrives.
        set
        {
            if (_nodeIdValue != value)
            {
                _nodeIdValue = value;
                UpdateNodeId();
            }
        }
    }
    public int? NodeIdNamespaceIndex
    {
        get => _nodeIdNamespaceIndex;
        set
        {
            if (_nodeIdNamespaceIndex != value)
            {
                _nodeIdNamespaceIndex = value;
                UpdateNodeId();
            }
        }
    }

    [JsonIgnore]
    public OpcNodeId NodeId { get; private set; } = null!;

    public ComplexItemType Type { get; set; }

    /// <summary>
    /// The error flag blocks calls from source code; the serializer still reaches this constructor
    /// through reflection.
    /// </summary>
    [Obsolete("Only for deserilization", true)]
    public ComplexNodeItem()
    {
    }

    /// <summary>
    /// The value is set before the namespace index, so the first setter finds the index still null
    /// and leaves NodeId unset, and the second setter builds it.
    /// </summary>
    public ComplexNodeItem(OpcNodeId nodeId, OpcDataType opcType)
    {
        if (nodeId == null)
            throw new ArgumentException("nodeId cannot be null");

        this.NodeIdValue = nodeId.ValueAsString;
        this.NodeIdNamespaceIndex = nodeId.NamespaceIndex;
        this.Type = OpcDataTypeToComplexItemType(opcType);
    }

    /// <summary>
    /// Does nothing until both parts are non-null, so partial state never yields an id.
    /// </summary>
    private void UpdateNodeId()
    {
        if (_nodeIdValue != null &&
            _nodeIdNamespaceIndex != null)
            this.NodeId = new OpcNodeId(_nodeIdValue, NodeIdNamespaceIndex);
    }

    /// <summary>
    /// Maps eight scalar data types one to one; any other data type maps to Unknown, which
    /// CreateFromOpc filters out.
    /// </summary>
    public static ComplexItemType OpcDataTypeToComplexItemType(OpcDataType type) => type switch
    {
        OpcDataType.Boolean => ComplexItemType.Boolean,
        OpcDataType.Byte => ComplexItemType.Byte,
        OpcDataType.Int16 => ComplexItemType.Int16,
        OpcDataType.Int32 => ComplexItemType.Int32,
        OpcDataType.Int64 => ComplexItemType.Int64,
        OpcDataType.Float => ComplexItemType.Float,
        OpcDataType.Double => ComplexItemType.Double,
        OpcDataType.String => ComplexItemType.String,
        _ => ComplexItemType.Unknown,
    };

    /// <summary>
    /// Used in the browse log and in ReadFromOpc error messages.
    /// </summary>
    public override string ToString()
    {
        return $"{NodeId} {Type}";
    }

}

/// <summary>
/// Uses the same two-part id scheme as ComplexNodeItem and adds a value. Right after
/// deserialization the value is a JsonElement, until CreateFromJson converts it.
/// </summary>
public class ComplexNodeItemWithValue
{
    public string? _nodeIdValue = null;
    public int? _nodeIdNamespaceIndex = null;

    public string? NodeIdValue
    {
        get => NodeId.ValueAsString;
        set
        {
            if (_nodeIdValue != value)
            {
                _nodeIdValue = value;
                UpdateNodeId();
            }
        }
    }
    public int? NodeIdNamespaceIndex
    {
        get => _nodeIdNamespaceIndex;
        set
        {
            if (_nodeIdNamespaceIndex != value)
            {
                _nodeIdNamespaceIndex = value;
                UpdateNodeId();
            }
        }
    }

    [JsonIgnore]
    public OpcNodeId NodeId { get; private set; } = null!;

    public ComplexItemType Type { get; set; }
    /// <summary>
    /// Deserializing into object gives a JsonElement, which is why CreateFromJson converts values
    /// afterwards.
    /// </summary>
    public object Value { get; set; } = null!;

    [Obsolete("Only for deserilization", true)]
    public ComplexNodeItemWithValue()
    {
    }

    /// <summary>
    /// Starts the value at the type's default; an item of type Unknown makes DefaultValueForType
    /// throw.
    /// </summary>
    public ComplexNodeItemWithValue(ComplexNodeItem node)
        : this(node.NodeId, node.Type, DefaultValueForType(node.Type))
    {
    }

    /// <summary>
    /// An unmapped data type becomes Unknown here rather than causing an error.
    /// </summary>
    public ComplexNodeItemWithValue(OpcNodeId nodeId, OpcDataType opcType, object value)
        : this(nodeId, ComplexNodeItem.OpcDataTypeToComplexItemType(opcType), value)
    {
    }

    /// <summary>
    /// Both the id and the value must be non-null; the type is stored without being checked against
    /// the value's runtime type.
    /// </summary>
    public ComplexNodeItemWithValue(OpcNodeId nodeId, ComplexItemType type, object value)
    {
        if (nodeId == null)
            throw new ArgumentException("nodeId cannot be null");
        if (value == null)
            throw new ArgumentException($"{nameof(value)} cannot be null. Type: {type} NodeId: {nodeId}");

        this.NodeIdValue = nodeId.ValueAsString;
        this.NodeIdNamespaceIndex = nodeId.NamespaceIndex;
        this.Type = type;
        this.Value = value;
    }

    private void UpdateNodeId()
    {
        if (_nodeIdValue != null &&
            _nodeIdNamespaceIndex != null)
            this.NodeId = new OpcNodeId(_nodeIdValue, NodeIdNamespaceIndex);
    }

    public override string ToString()
    {
        return $"{NodeId} {Type} {Value}";
    }

    /// <summary>
    /// Returns boxed values of the exact runtime types that TryGetValue tests with is. For example,
    /// Int16 yields a boxed short, so GetValueInt16 succeeds on that item while GetValueInt32
    /// fails, because a boxed short is not an int.
    /// </summary>
    public static object DefaultValueForType(ComplexItemType type) => type switch
    {
        ComplexItemType.Boolean => false,
		ComplexItemType.Byte => (byte)0,
		ComplexItemType.Int16 => (short)0,
		ComplexItemType.Int32 => 0,
		ComplexItemType.Int64 => 0L,
		ComplexItemType.Float => 0.0f,
		ComplexItemType.Double => 0.0,
		ComplexItemType.String => "",
        _ => throw new Exception($"Unsupported type in {nameof(DefaultValueForType)}: {type}"),
    };
}

/// <summary>
/// Holds a set of node values, meant as a base class: the typed getters and setters are protected,
/// and the factories accept a subclass.
/// </summary>
public class ComplexNodeWithValues
{
    // https://learn.microsoft.com/en-us/dotnet/standard/serialization/system-text-json/how-to
    private static JsonSerializerOptions jsonOptions = new JsonSerializerOptions
    {
        WriteIndented = true
    };

    public List<ComplexNodeItemWithValue> Items { get; set; } = new List<ComplexNodeItemWithValue>();

    public ComplexNodeWithValues()
    {
    }

    /// <summary>
    /// The factory lets callers get a subclass instance. It adds one default-valued item per node
    /// item, in the same order, and throws if any item's type is Unknown.
    /// </summary>
    public static T CreateFrom<T>(ComplexNode node, Func<T> factory)
        where T : ComplexNodeWithValues
    {
        T value = factory.Invoke();
        value.Items.EnsureCapacity(node.Items.Count);

        foreach (var nodeItem in node.Items)
        {
            value.Items.Add(new ComplexNodeItemWithValue(nodeItem));
        }

        return value;
    }

    public string ToJson()
    {
        return System.Text.Json.JsonSerializer.Serialize(this, jsonOptions);
    }

    public static ComplexNodeWithValues? CreateFromJson(string json, ComplexNode? referenceTypes = null)
    {
        return CreateFromJson<ComplexNodeWithValues>(json, referenceTypes);
    }

    /// <summary>
    /// Deserializes the set, then for each item takes its type from referenceTypes when that has
    /// the same NodeId, and turns JsonElement values into the runtime type that matches the item's
    /// type. Items that cannot be converted are logged and removed.
    /// </summary>
    public static T? CreateFromJson<T>(string json, ComplexNode? referenceTypes = null)
        where T : ComplexNodeWithValues, new()
    {
        var value = System.Text.Json.JsonSerializer.Deserialize<T>(json);

        // The lookup is null when no reference is given, and the types stored in the JSON are used
        // then; ToLookup accepts duplicate ids and the first one wins below.
        var lookup = referenceTypes?.Items?.ToLookup(x => x.NodeId);

        for (int i = 0; i < value.Items.Count; i++)
        {
            var nodeItem = value.Items[i];
            if (lookup != null)
            {
                var nodeTypeItem = lookup[nodeItem.NodeId].FirstOrDefault();
                if (nodeTypeItem != null)
                {
                    // Update type
                    if (nodeItem.Type != nodeTypeItem.Type)
                    {
                        nodeItem.Type = nodeTypeItem.Type;
                    }
                }
            }

            // Values that are not JsonElement, such as ones set in code, are left as they are.
            if (nodeItem.Value is JsonElement element)
            {
                try
                {
                    // The JsonElement getters throw when the element kind does not match or the
                    // number does not fit. For example, 300 stored under type Byte throws, is
                    // caught below, and the item is removed.
                    switch (nodeItem.Type)
                    {
                        case ComplexItemType.Boolean:
                            nodeItem.Value = element.GetBoolean();
                            break;
                        case ComplexItemType.Byte:
                            nodeItem.Value = element.GetByte();
                            break;
                        case ComplexItemType.Double:
                            nodeItem.Value = element.GetDouble();
                            break;
                        case ComplexItemType.Float:
                            nodeItem.Value = element.GetSingle();
                            break;
                        case ComplexItemType.Int16:
                            nodeItem.Value = element.GetInt16();
                            break;
                        case ComplexItemType.Int32:
                            nodeItem.Value = element.GetInt32();
                            break;
                        case ComplexItemType.Int64:
                            nodeItem.Value = element.GetInt64();
                            break;
                        case ComplexItemType.String:
                            var stringValue = element.GetString();
                            if (stringValue == null)
                            {
                                Console.WriteLine($"Unable to deserialize {nodeItem.NodeId}. String value was null.");
                                // Stepping i back makes the loop's increment land on the item that
                                // moved into slot i: removing at index 2 sets i to 1, and the next
                                // pass reads index 2, which was item 3.
                                value.Items.RemoveAt(i--);
                                break;
                            }
                            nodeItem.Value = stringValue;
                            break;
                        case ComplexItemType.Unknown:
                        default:
                            Console.WriteLine($"Unable to deserialize {nodeItem.NodeId}. Unknown type. Raw value: {element.GetRawText()}");
                            value.Items.RemoveAt(i--);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Unable to deserialize {nodeItem.NodeId}. Raw value: {element.GetRawText()}. Exception: {ex.Message}");
                    value.Items.RemoveAt(i--);
                    continue;
                }
            }
        }
        return value;
    }

    /// <summary>
    /// Shares item objects with this instance, so TrySetValue on the clone also changes the value
    /// seen here.
    /// </summary>
    public T CloneForOpcNodeIds<T>(List<OpcNodeId> opcNodeIdsToClone)
        where T : ComplexNodeWithValues, new()
    {
        T cloned = new T();
        HashSet<OpcNodeId> needToClone = opcNodeIdsToClone.ToHashSet();

        foreach (var item in this.Items)
        {
            if (needToClone.Contains(item.NodeId))
            {
                cloned.Items.Add(item);
            }
        }

        return cloned;
    }

    public static ComplexNodeWithValues ReadFromOpc(OpcClient client, ComplexNode complexNode, out List<string>? errorList)
    {
        return ReadFromOpc(client, complexNode, () => new ComplexNodeWithValues(), out errorList);
    }

    /// <summary>
    /// Reads all ids in one batch and matches results to items by position. A failed read is added
    /// to errorList and leaves that item out, so the result can be shorter than complexNode.
    /// errorList stays null when every read is good.
    /// </summary>
    public static T ReadFromOpc<T>(OpcClient client, ComplexNode complexNode, Func<T> factory, out List<string>? errorList)
        where T : ComplexNodeWithValues
    {
        errorList = null;
        T value = factory.Invoke();

        var statusVar = client.ReadNodes(complexNode.Items.Select(x => x.NodeId));

        int index = 0;
        foreach (var status in statusVar)
        {
            // Guards against getting more results than ids requested.
            if (!(index < complexNode.Items.Count))
                throw new Exception("Invalid status return count");

            var complexNodeItem = complexNode.Items[index++];
            if (!status.Status.IsGood)
            {
                errorList ??= new List<string>();
                errorList.Add($"Error reading {complexNodeItem}: {status.Status.Description}");
                continue;
            }

            // Takes the type from the read result rather than from the stored item; a good status
            // with a null value makes the constructor throw.
            var complexNodeItemWithValue = new ComplexNodeItemWithValue(complexNodeItem.NodeId, status.DataType, status.Value);
            value.Items.Add(complexNodeItemWithValue);
        }

        return value;
    }

    /// <summary>
    /// Sends one write per item, in the order of Items, as a single batch, and logs each write in
    /// yellow. An empty set still sends an empty batch. Returns true only when no status is bad,
    /// with the failures listed in errorList.
    /// </summary>
    public bool TryWriteToOpc(OpcClient client, out List<string>? errorList)
    {
        errorList = null;
        var opcWriteNodes = new OpcWriteNode[Items.Count];
        Console.ForegroundColor = ConsoleColor.Yellow;
        if (Items.Count == 0)
        {
            Console.WriteLine("There was nothing to write");
        }

        for (int i = 0; i < Items.Count; i++)
        {
            var item = Items[i];
            opcWriteNodes[i] = new OpcWriteNode(item.NodeId, item.Value);
            Console.WriteLine($"{item.NodeId} => {item.Value}");
        }
        Console.ForegroundColor = ConsoleColor.White;
        var statusCollection = client.WriteNodes(opcWriteNodes);

        // Statuses are matched to items by position, so status i belongs to Items[i].
        for (int i = 0; i < statusCollection.Count; i++)
        {
            var status = statusCollection[i];
            if (status.IsGood)
                continue;

            var item = Items[i];
            errorList ??= new List<string>();
            errorList.Add($"Failed to write tag '{item.NodeId}' with value '{item.Value}'");
        }

        return errorList == null;
    }

    protected void SetValue(OpcNodeId tag, Object value)
    {
        if (!TrySetValue(tag, value))
            throw new Exception($"Failed to set tag value for tag '{tag}'. Value: '{value}'");
    }
    /// <summary>
    /// Changes only the first item with a matching id and does no type check, so a later typed
    /// getter succeeds only if the stored boxed type matches exactly.
    /// </summary>
    protected bool TrySetValue(OpcNodeId tag, Object value)
    {
        foreach (var item in Items)
        {
            if (item.NodeId != tag)
                continue;
            item.Value = value;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Each wrapper fixes T to the runtime type that DefaultValueForType and CreateFromJson produce
    /// for that item type.
    /// </summary>
    protected bool TryGetValueByte(OpcNodeId tag, out byte result) => TryGetValue(tag, out result);
    protected bool TryGetValueInt16(OpcNodeId tag, out short result) => TryGetValue(tag, out result);
    protected bool TryGetValueInt32(OpcNodeId tag, out int result) => TryGetValue(tag, out result);
    protected bool TryGetValueInt64(OpcNodeId tag, out long result) => TryGetValue(tag, out result);
    protected bool TryGetValueFloat(OpcNodeId tag, out float result) => TryGetValue(tag, out result);
    protected bool TryGetValueDouble(OpcNodeId tag, out double result) => TryGetValue(tag, out result);
    protected bool TryGetValueString(OpcNodeId tag, out string? result) => TryGetValue(tag, out result);
    protected bool TryGetValueBool(OpcNodeId tag, out bool result) => TryGetValue(tag, out result);

    protected byte GetValueByte(OpcNodeId tag) => GetValue<byte>(tag);
    protected short GetValueInt16(OpcNodeId tag) => GetValue<short>(tag);
    protected int GetValueInt32(OpcNodeId tag) => GetValue<int>(tag);
    protected long GetValueInt64(OpcNodeId tag) => GetValue<long>(tag);
    protected float GetValueFloat(OpcNodeId tag) => GetValue<float>(tag);
    protected double GetValueDouble(OpcNodeId tag) => GetValue<double>(tag);
    protected bool GetValueBool(OpcNodeId tag) => GetValue<bool>(tag);

    /// <summary>
    /// Returns an empty string instead of null when the tag is missing or holds no string.
    /// </summary>
    protected string GetValueString(OpcNodeId tag) => GetValue<string>(tag);

    /// <summary>
    /// A missing id or a value of another type gives the default: a tag holding a boxed short read
    /// through GetValueInt32 returns 0.
    /// </summary>
    private T GetValue<T>(OpcNodeId tag)
    {
        if (TryGetValue(tag, out T result))
            return result;
        else
        {
            if (typeof(T) == typeof(string))
                return (T)(object)"";
            else
                return default(T);
        }
    }

    /// <summary>
    /// Only the first item with the matching id is checked; if its value is not of type T the
    /// result is false, even if a later item with that id would match.
    /// </summary>
    private bool TryGetValue<T>(OpcNodeId tag, out T result)
    {
        T res = default;
        foreach (var item in Items)
        {
            if (item.NodeId != tag)
                continue;

            if (item.Value is T v)
            {
                res = v;
            }
            else
            {
                // Invalid item
                break;
            }

            result = res;
            return true;
        }

        result = default;
        return false;
    }

    /// <summary>
    /// With ignoreFieldOnlyExistingInOne false, a count mismatch returns false at once with both
    /// lists still null. Otherwise each item of other is checked for existence, then type, then
    /// value, and gets at most one error. Items present only in this instance are never reported
    /// one by one. tryCount appears only in the messages.
    /// </summary>
    public bool DataEquals(ComplexNodeWithValues other, out List<OpcNodeId>? failedOpcNodeIds, out List<string>? errorList, int tryCount, bool ignoreFieldOnlyExistingInOne)
    {
        errorList = null;
        failedOpcNodeIds = null;
        if (Items.Count != other.Items.Count && !ignoreFieldOnlyExistingInOne)
            return false;

        // Keys are built from the two serialized id parts; a later item with the same key replaces
        // an earlier one.
        var itemsByKey = new Dictionary<LookupKey, ComplexNodeItemWithValue>(Math.Max(Items.Count, other.Items.Count));
        foreach (var item in this.Items)
        {
            itemsByKey[new LookupKey(item)] = item;
        }

        bool result = true;

        foreach (var otherItem in other.Items)
        {
            if (!itemsByKey.TryGetValue(new LookupKey(otherItem), out var item))
            {
                if (ignoreFieldOnlyExistingInOne)
                    continue;

                errorList ??= new List<string>();
                failedOpcNodeIds ??= new List<OpcNodeId>();

                errorList.Add($"Tag validation (exists) failed for {otherItem.NodeId} does not exist (Try {tryCount})");
                failedOpcNodeIds.Add(otherItem.NodeId);
                result = false;
            }
            else if (otherItem.Type != item.Type)
            {
                errorList ??= new List<string>();
                failedOpcNodeIds ??= new List<OpcNodeId>();

                errorList.Add($"Tag validation (type) failed for {item.NodeId} is not the same as {otherItem.NodeId} (Try {tryCount})");
                failedOpcNodeIds.Add(otherItem.NodeId);
                result = false;
            }
            else if (!object.Equals(otherItem.Value, item.Value))
            {
                errorList ??= new List<string>();
                failedOpcNodeIds ??= new List<OpcNodeId>();

                errorList.Add($"Tag validation (value) failed for {item.NodeId}. Not the same value. Value '{item.Value}' != '{otherItem.Value}' (Try {tryCount})");
                failedOpcNodeIds.Add(otherItem.NodeId);
                result = false;
            }
        }
        return result;
    }

    /// <summary>
    /// Record struct equality compares the namespace index and the id string by value.
    /// </summary>
    private readonly record struct LookupKey(int? NamespaceIndex, string? NodeIdValue)
    {
        public LookupKey(ComplexNodeItemWithValue nodeItemWithValue)
            : this(nodeItemWithValue.NodeIdNamespaceIndex, nodeItemWithValue.NodeIdValue)
        { }
    }
}
