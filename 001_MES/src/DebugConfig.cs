namespace MES;

/// <summary>
/// The settings' "Debug" section; nothing reads a member of it yet.
/// </summary>
public class DebugConfig
{
}
