/*
 * Holds immutable configuration records for machines, their OPC UA endpoints and a SQL Server
 * database, an abstract configuration base exposed through one static instance, a process-wide
 * thread-safe cache of OpcNodeId values keyed by identifier text and namespace index, and an item
 * type enum.
 */
using System.Collections.Concurrent;
using Opc.UaFx;
using Opc.UaFx.Client;

namespace OpcUA.Common
{
    public readonly record struct OpcUaConnectionConfig(string URI, int NamespaceIndex);

    public readonly record struct MachineConfig(
        int Id,
        int? WorkForId,
        string Name,
        string[] JobTypes,
        OpcUaConnectionConfig OpcUaConnection
    )
    {
        /// <summary>
        /// A null WorkForId falls back to the machine's own Id, so Id 5 with no WorkForId yields 5.
        /// </summary>
        public int GetWorkForId() => WorkForId ?? Id;
    }

    public readonly record struct SqlServerConfig(
        string Host,
        int? Port,
        string Username,
        string Password,
        string Database
    )
    {
        public string CreateConnectionString()
        {
            // The port is appended after a comma only when set, so Host "db" with Port 1433 gives
            // "Server=db,1433".
            var portString = Port == null ? "" : $",{Port}";
            return $"Server={Host}{portString};Database={Database};User Id={Username};Password={Password};TrustServerCertificate=True";
        }
    }

    public abstract class BaseConfig
    {
        /// <summary>
        /// Stays null until a subclass assigns it.
        /// </summary>
        public static BaseConfig Global { get; protected set; } = null!;
        public MachineConfig[] Machines { get; init; } = null!;
        public string RootFolder { get; init; } = null!;
        public string LogFileName { get; init; } = null!;

    }

    public static class OpcNodeCache
    {
        record struct CacheKey(string Value, int NamespaceIndex);
        static ConcurrentDictionary<CacheKey, OpcNodeId> _opcNodeIdByCacheKey = new();

        public static OpcNodeId GetOrCreate(string value, int namespaceIndex)
        {
            if (string.IsNullOrWhiteSpace(value)) throw new ArgumentNullException(nameof(value));
            var cacheKey = new CacheKey(value, namespaceIndex);
            if (_opcNodeIdByCacheKey.TryGetValue(cacheKey, out var node)) return node;
            // Once over 10000 entries the whole cache is dropped, bounding memory, and later
            // lookups rebuild entries.
            if (_opcNodeIdByCacheKey.Count > 10000) _opcNodeIdByCacheKey.Clear();
            return _opcNodeIdByCacheKey.GetOrAdd(cacheKey, _ => new OpcNodeId(value, namespaceIndex));
        }
    }

    public enum ComplexItemType
    {
        Unknown = 0,
        Boolean = 1,
        Byte = 3,
        Int16 = 4,
        Int32 = 6,
        Int64 = 8,
        Float = 10,
        Double = 11,
        String = 12
    }
}
