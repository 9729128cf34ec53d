// Stand-in for the production line's PLC (a device that can't run here). It holds the data blocks
// listed in plc.json in namespace 3 and serves the Opc.UaFx stand-in client's browse, read and
// write calls over TCP; a person playing the line types set/get commands into it.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Opc.UaFx;

namespace PlcSim;

public sealed class PlcServer : IDisposable
{
    public const int NamespaceIndex = 3;

    private sealed class Node
    {
        public required string Path { get; init; }
        public OpcDataType Type { get; init; }
        public object? Value { get; set; }
        public DateTime Timestamp { get; set; }
        public List<string> Children { get; } = new();
    }

    private readonly Dictionary<string, Node> _nodesById = new();
    private readonly Dictionary<string, Node> _nodesByPath = new();
    private readonly object _sync = new();
    private readonly TcpListener _listener;
    private DateTime _lastTimestamp;

    /// <summary>Raised for every value that the MES writes, with the variable's path.</summary>
    public event Action<string, object>? MesWrote;

    public PlcServer(int port)
    {
        using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "plc.json")));
        foreach (var block in document.RootElement.EnumerateObject())
            Load(block, null);
        _listener = new TcpListener(IPAddress.Loopback, port);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    private string Load(JsonProperty property, Node? parent)
    {
        string path = parent == null ? property.Name : parent.Path + "." + property.Name;
        bool isVariable = property.Value.ValueKind == JsonValueKind.String;
        var type = isVariable ? Enum.Parse<OpcDataType>(property.Value.GetString()!) : 0;
        var node = new Node { Path = path, Type = type, Value = isVariable ? DefaultValue(type) : null, Timestamp = NewTimestamp() };
        string id = string.Join(".", path.Split('.').Select(name => $"\"{name}\""));
        _nodesById[id] = node;
        _nodesByPath[path] = node;
        if (!isVariable)
            foreach (var child in property.Value.EnumerateObject())
                node.Children.Add(Load(child, node));
        return id;
    }

    private static object DefaultValue(OpcDataType type) => type switch
    {
        OpcDataType.Boolean => false,
        OpcDataType.Int16 => (short)0,
        OpcDataType.Int32 => 0,
        OpcDataType.Float => 0f,
        OpcDataType.String => "",
        _ => throw new NotSupportedException($"Unsupported type {type}"),
    };

    private DateTime NewTimestamp()
    {
        // Every change gets a later timestamp than the one before, even within one clock tick.
        var now = DateTime.UtcNow;
        _lastTimestamp = now > _lastTimestamp ? now : _lastTimestamp.AddTicks(1);
        return _lastTimestamp;
    }

    public void Start()
    {
        _listener.Start();
        new Thread(Accept) { IsBackground = true, Name = "PlcSim accept" }.Start();
    }

    public void Dispose() => _listener.Stop();

    private void Accept()
    {
        try
        {
            while (true)
            {
                var client = _listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true, Name = "PlcSim client" }.Start();
            }
        }
        catch (SocketException)
        {
            // The listener was stopped.
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private void Serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream);
                var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
                while (reader.ReadLine() is { } line)
                {
                    var request = JsonSerializer.Deserialize<OpcWire.Request>(line)!;
                    writer.WriteLine(JsonSerializer.Serialize(Handle(request)));
                }
            }
            catch (IOException)
            {
                // The client went away.
            }
        }
    }

    private OpcWire.Answer Handle(OpcWire.Request request)
    {
        lock (_sync)
        {
            if (request.Writes != null)
                return new OpcWire.Answer(true, Statuses: request.Writes.Select(Handle).ToArray());

            if (request.Ns != NamespaceIndex || !_nodesById.TryGetValue(request.Id, out var node))
                return new OpcWire.Answer(false, $"BadNodeIdUnknown: ns={request.Ns};s={request.Id}");

            switch (request.Op)
            {
                case "browse":
                    return new OpcWire.Answer(true, Children: node.Children.ToArray());
                case "read" when node.Value != null:
                    return new OpcWire.Answer(true, Type: node.Type, Value: OpcWire.Encode(node.Value), Timestamp: node.Timestamp);
                case "write" when node.Value != null:
                    if (request.Type != node.Type || request.Value is not JsonElement element)
                        return new OpcWire.Answer(false, $"BadTypeMismatch: {node.Path} is {node.Type}, not {request.Type}");
                    node.Value = OpcWire.Decode(element, node.Type);
                    node.Timestamp = NewTimestamp();
                    MesWrote?.Invoke(node.Path, node.Value);
                    return new OpcWire.Answer(true);
                default:
                    return new OpcWire.Answer(false, $"BadNotSupported: {request.Op} on {node.Path}");
            }
        }
    }

    /// <summary>
    /// Runs one typed command, "set &lt;path&gt; &lt;value&gt;" or "get &lt;path&gt;", and returns what it prints.
    /// </summary>
    public string Execute(string commandLine)
    {
        string[] parts = commandLine.Trim().Split(' ', 3);
        lock (_sync)
        {
            switch (parts[0])
            {
                case "set" when parts.Length >= 2:
                    if (!_nodesByPath.TryGetValue(parts[1], out var node) || node.Value == null)
                        return $"Unknown variable: {parts[1]}";
                    string text = parts.Length == 3 ? parts[2] : "";
                    if (!TryParse(text, node.Type, out var value))
                        return $"'{text}' is not a {node.Type} value for {node.Path}";
                    node.Value = value;
                    node.Timestamp = NewTimestamp();
                    return Format(node);
                case "get":
                    string path = parts.Length >= 2 ? parts[1] : "";
                    var lines = _nodesByPath.Values
                        .Where(n => n.Value != null && (path == "" || n.Path == path || n.Path.StartsWith(path + ".")))
                        .Select(Format).ToList();
                    return lines.Count > 0 ? string.Join(Environment.NewLine, lines) : $"Unknown path: {path}";
                default:
                    return "Commands: set <path> <value>, get <path>";
            }
        }
    }

    public static string Format(string path, object value) =>
        $"{path} = {Convert.ToString(value, CultureInfo.InvariantCulture)}";

    private static string Format(Node node) => Format(node.Path, node.Value!);

    private static bool TryParse(string text, OpcDataType type, out object value)
    {
        var invariant = CultureInfo.InvariantCulture;
        bool ok;
        (ok, value) = type switch
        {
            OpcDataType.Boolean => (bool.TryParse(text, out var b), b),
            OpcDataType.Int16 => (short.TryParse(text, NumberStyles.Integer, invariant, out var s), s),
            OpcDataType.Int32 => (int.TryParse(text, NumberStyles.Integer, invariant, out var i), i),
            OpcDataType.Float => (float.TryParse(text, NumberStyles.Float, invariant, out var f), f),
            _ => (true, (object)text),
        };
        return ok;
    }
}
