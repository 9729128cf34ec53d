// Stand-in for the Topshelf service host (not served by NuGet here). It runs the service in the
// console the way Topshelf does for a console run: start, wait for Ctrl+C or SIGTERM, stop.
using System.Runtime.InteropServices;

namespace Topshelf;

public enum TopshelfExitCode
{
    Ok = 0,
    ServiceControlRequestFailed = 1,
}

public static class HostFactory
{
    public static TopshelfExitCode Run(Action<HostConfigurator> configure)
    {
        var host = new HostConfigurator();
        configure(host);
        return host.Run();
    }
}

public class HostConfigurator
{
    private Func<TopshelfExitCode>? _run;
    private string _serviceName = "";
    private string _instanceName = "";

    public void Service<T>(Action<ServiceConfigurator<T>> configure) where T : class
    {
        var service = new ServiceConfigurator<T>();
        configure(service);
        _run = () => service.Run(_instanceName == "" ? _serviceName : $"{_serviceName}${_instanceName}");
    }

    public void SetInstanceName(string instanceName) => _instanceName = instanceName;
    public void SetServiceName(string serviceName) => _serviceName = serviceName;
    /// <summary>
    /// SetDisplayName, SetDescription and RunAsLocalService do nothing in this stub, unlike
    /// Topshelf, which keeps these settings for installing the host as a Windows service.
    /// </summary>
    public void SetDisplayName(string displayName) { }
    public void SetDescription(string description) { }
    public void RunAsLocalService() { }

    internal TopshelfExitCode Run() => _run?.Invoke() ?? TopshelfExitCode.ServiceControlRequestFailed;
}

public class ServiceConfigurator<T> where T : class
{
    private Func<T>? _factory;
    private Action<T>? _start;
    private Action<T>? _stop;

    public void ConstructUsing(Func<T> factory) => _factory = factory;
    public void WhenStarted(Action<T> start) => _start = start;
    public void WhenStopped(Action<T> stop) => _stop = stop;

    internal TopshelfExitCode Run(string name)
    {
        T service = _factory!();
        using var stopRequested = new ManualResetEventSlim();
        Action<PosixSignalContext> onSignal = context =>
        {
            context.Cancel = true;
            stopRequested.Set();
        };
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, onSignal);
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, onSignal);

        _start?.Invoke(service);
        Console.WriteLine($"The {name} service is now running, press Control+C to exit.");
        stopRequested.Wait();
        Console.WriteLine($"Control+C detected, stopping the {name} service.");
        _stop?.Invoke(service);
        return TopshelfExitCode.Ok;
    }
}
