// Stand-in for the Opc.UaFx library (not served by NuGet here): the node, value and status types
// that the MES calls, under Opc.UaFx's names. The OPC UA built-in type numbers are the standard's.
using System.Text.Json;

namespace Opc.UaFx;

public enum OpcDataType
{
    Boolean = 1,
    SByte = 2,
    Byte = 3,
    Int16 = 4,
    UInt16 = 5,
    Int32 = 6,
    UInt32 = 7,
    Int64 = 8,
    UInt64 = 9,
    Float = 10,
    Double = 11,
    String = 12,
}

/// <summary>A string node id in a namespace; two ids with the same value and namespace are equal.</summary>
public sealed record OpcNodeId
{
    public OpcNodeId(string value, int? namespaceIndex)
    {
        ValueAsString = value;
        NamespaceIndex = namespaceIndex ?? 0;
    }

    public string ValueAsString { get; }
    public int NamespaceIndex { get; }

    public override string ToString() => $"ns={NamespaceIndex};s={ValueAsString}";
}

public class OpcStatus
{
    public OpcStatus(bool isGood, string description)
    {
        IsGood = isGood;
        Description = description;
    }

    public bool IsGood { get; }
    public string Description { get; }
}

public class OpcStatusCollection : List<OpcStatus>
{
}

public class OpcValue
{
    public OpcValue(object? value, OpcDataType dataType, OpcStatus status, DateTime? sourceTimestamp)
    {
        Value = value;
        DataType = dataType;
        Status = status;
        SourceTimestamp = sourceTimestamp;
    }

    public object? Value { get; }
    public OpcDataType DataType { get; }
    public OpcStatus Status { get; }
    public DateTime? SourceTimestamp { get; }
}

public class OpcWriteNode
{
    public OpcWriteNode(OpcNodeId nodeId, object value)
    {
        NodeId = nodeId;
        Value = value;
    }

    public OpcNodeId NodeId { get; }
    public object Value { get; }
}

/// <summary>
/// The stand-in's wire format, shared with the PLC stand-in: one JSON request line, one JSON
/// answer line. Values travel with their OPC data type.
/// </summary>
internal static class OpcWire
{
    internal record Request(string Op, int Ns = 0, string Id = "", OpcDataType Type = 0, JsonElement? Value = null,
        Request[]? Writes = null);

    internal record Answer(bool Good, string Description = "Good", OpcDataType Type = 0, JsonElement? Value = null,
        DateTime? Timestamp = null, string[]? Children = null, Answer[]? Statuses = null);

    internal static OpcDataType DataTypeOf(object? value) => value switch
    {
        bool => OpcDataType.Boolean,
        byte => OpcDataType.Byte,
        short => OpcDataType.Int16,
        int => OpcDataType.Int32,
        long => OpcDataType.Int64,
        float => OpcDataType.Float,
        double => OpcDataType.Double,
        string => OpcDataType.String,
        _ => 0,
    };

    internal static JsonElement Encode(object value) => JsonSerializer.SerializeToElement(value);

    internal static object Decode(JsonElement value, OpcDataType type) => type switch
    {
        OpcDataType.Boolean => value.GetBoolean(),
        OpcDataType.Byte => value.GetByte(),
        OpcDataType.Int16 => value.GetInt16(),
        OpcDataType.Int32 => value.GetInt32(),
        OpcDataType.Int64 => value.GetInt64(),
        OpcDataType.Float => value.GetSingle(),
        OpcDataType.Double => value.GetDouble(),
        OpcDataType.String => value.GetString()!,
        _ => throw new NotSupportedException($"Unsupported data type {type}"),
    };
}
