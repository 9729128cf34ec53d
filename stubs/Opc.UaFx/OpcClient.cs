// Stand-in for Opc.UaFx.Client (not served by NuGet here): a real TCP client for the PLC stand-in
// (stubs/PlcSim) at the host and port of the opc.tcp:// URI. Data-change subscriptions are served
// by polling the subscribed nodes every 100 ms.
using System.Net.Sockets;
using System.Text.Json;

namespace Opc.UaFx.Client;

public enum OpcClientState
{
    Created,
    Connected,
    Disconnected,
}

public class OpcNodeInfo
{
    private readonly OpcClient _client;

    internal OpcNodeInfo(OpcClient client, OpcNodeId nodeId)
    {
        _client = client;
        NodeId = nodeId;
    }

    public OpcNodeId NodeId { get; }

    public IEnumerable<OpcNodeInfo> Children()
    {
        var answer = _client.Call(new OpcWire.Request("browse", NodeId.NamespaceIndex, NodeId.ValueAsString));
        foreach (var child in answer.Children ?? [])
            yield return new OpcNodeInfo(_client, new OpcNodeId(child, NodeId.NamespaceIndex));
    }
}

public class OpcDataChange
{
    internal OpcDataChange(OpcValue value) => Value = value;

    public OpcValue Value { get; }
}

public class OpcDataChangeReceivedEventArgs : EventArgs
{
    internal OpcDataChangeReceivedEventArgs(OpcDataChange item) => Item = item;

    public OpcDataChange Item { get; }
}

public delegate void OpcDataChangeReceivedEventHandler(object sender, OpcDataChangeReceivedEventArgs e);

public class OpcClient : IDisposable
{
    private readonly Uri _serverAddress;
    private readonly object _sync = new();
    private readonly List<(OpcNodeId NodeId, OpcDataChangeReceivedEventHandler Handler)> _subscriptions = new();
    private TcpClient? _tcp;
    private StreamReader? _reader;
    private StreamWriter? _writer;
    private Thread? _pollThread;
    private bool _disposed;

    public OpcClient(string serverAddress)
    {
        _serverAddress = new Uri(serverAddress);
    }

    public OpcClientState State { get; private set; } = OpcClientState.Created;

    public void Connect()
    {
        lock (_sync)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(OpcClient));
            var tcp = new TcpClient();
            try
            {
                tcp.Connect(_serverAddress.Host, _serverAddress.Port);
            }
            catch
            {
                tcp.Dispose();
                throw;
            }
            _tcp = tcp;
            var stream = tcp.GetStream();
            _reader = new StreamReader(stream);
            _writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
            State = OpcClientState.Connected;
        }
    }

    public void Disconnect()
    {
        lock (_sync)
        {
            _tcp?.Dispose();
            _tcp = null;
            State = OpcClientState.Disconnected;
        }
    }

    public void Dispose()
    {
        Disconnect();
        _disposed = true;
    }

    public OpcNodeInfo BrowseNode(OpcNodeId nodeId) => new(this, nodeId);

    public OpcValue ReadNode(OpcNodeId nodeId)
    {
        var answer = Call(new OpcWire.Request("read", nodeId.NamespaceIndex, nodeId.ValueAsString));
        var value = answer.Good && answer.Value is JsonElement element ? OpcWire.Decode(element, answer.Type) : null;
        return new OpcValue(value, answer.Type, new OpcStatus(answer.Good, answer.Description), answer.Timestamp);
    }

    public IEnumerable<OpcValue> ReadNodes(IEnumerable<OpcNodeId> nodeIds) => nodeIds.Select(ReadNode).ToList();

    public OpcStatus WriteNode(OpcNodeId nodeId, object value) => WriteNodes([new OpcWriteNode(nodeId, value)])[0];

    /// <summary>Writes all the nodes in one request, which the server applies at once.</summary>
    public OpcStatusCollection WriteNodes(IEnumerable<OpcWriteNode> nodes)
    {
        var writes = nodes.Select(node => new OpcWire.Request("write", node.NodeId.NamespaceIndex, node.NodeId.ValueAsString,
            OpcWire.DataTypeOf(node.Value), OpcWire.Encode(node.Value))).ToArray();
        var statuses = new OpcStatusCollection();
        foreach (var answer in Call(new OpcWire.Request("write", Writes: writes)).Statuses ?? [])
            statuses.Add(new OpcStatus(answer.Good, answer.Description));
        return statuses;
    }

    /// <summary>
    /// Calls the handler with the node's current value, and again each time its source timestamp
    /// changes.
    /// </summary>
    public void SubscribeDataChange(OpcNodeId nodeId, OpcDataChangeReceivedEventHandler handler)
    {
        // Unlike Opc.UaFx, where SubscribeDataChange sets up a server-side subscription and
        // returns it, this stub returns nothing and serves every handler from one background
        // thread that reads each node in turn.
        lock (_subscriptions)
            _subscriptions.Add((nodeId, handler));
        if (_pollThread != null)
            return;
        _pollThread = new Thread(Poll) { IsBackground = true, Name = "OpcClient poll" };
        _pollThread.Start();
    }

    private void Poll()
    {
        var lastTimestamps = new Dictionary<OpcNodeId, DateTime?>();
        while (!_disposed)
        {
            Thread.Sleep(100);
            (OpcNodeId NodeId, OpcDataChangeReceivedEventHandler Handler)[] subscriptions;
            lock (_subscriptions)
                subscriptions = _subscriptions.ToArray();
            foreach (var (nodeId, handler) in subscriptions)
            {
                if (State != OpcClientState.Connected)
                    break;
                try
                {
                    var value = ReadNode(nodeId);
                    if (lastTimestamps.TryGetValue(nodeId, out var last) && last == value.SourceTimestamp)
                        continue;
                    lastTimestamps[nodeId] = value.SourceTimestamp;
                    handler(this, new OpcDataChangeReceivedEventArgs(new OpcDataChange(value)));
                }
                catch (Exception e) when (e is IOException or ObjectDisposedException)
                {
                }
            }
        }
    }

    internal OpcWire.Answer Call(OpcWire.Request request)
    {
        lock (_sync)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(OpcClient));
            if (_writer == null || _reader == null || State != OpcClientState.Connected)
                throw new IOException("The client is not connected");
            try
            {
                _writer.WriteLine(JsonSerializer.Serialize(request));
                string? line = _reader.ReadLine();
                if (line == null)
                    throw new IOException("The server closed the connection");
                return JsonSerializer.Deserialize<OpcWire.Answer>(line)!;
            }
            catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException)
            {
                State = OpcClientState.Disconnected;
                throw new IOException($"Connection to {_serverAddress} lost: {e.Message}", e);
            }
        }
    }
}
