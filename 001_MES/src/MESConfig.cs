/*
 * Adds debug, SQL Server, database path and cache folder settings to the base configuration.
 */
using OpcUA.Common;

namespace MES;

internal class MESConfig : BaseConfig
{
    public static new MESConfig? Global { get; private set; } = null;
    
    public static void SetGlobalConfig(MESConfig config)
    {
        // Setting both statics lets readers of BaseConfig.Global, such as Log.Init, see this same
        // object.
        BaseConfig.Global = config;
        Global = config;
    }

    public DebugConfig Debug { get; set; }

    public SqlServerConfig SqlServer { get; init; }
    
    public string DatabasePath { get; init; }
    public string CacheFolder { get; init; }
}
