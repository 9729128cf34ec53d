using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MES.DAL;
using MES.Jobs;
using MES.Managers;
using MES.Models;
using Microsoft.Extensions.Configuration;
using OpcUA.Common;
using Topshelf;
using ConfigurationBuilder = Microsoft.Extensions.Configuration.ConfigurationBuilder;

namespace MES;

public class Program
{
  private static Regex instanceRegex = new Regex(@"\-instance:(?<instance>[\w]+)\b", RegexOptions.IgnoreCase);
  
#if SQL_LITE_TEST
  public const bool SQL_LITE_TEST = true;
#else
  public const bool SQL_LITE_TEST = false;
#endif
  public const bool TEST_WRITE = false;
  
  private static bool HasArgument(string[] args, string argumentName)
  {
    return args != null && args.Any(x => argumentName.Equals(x, StringComparison.OrdinalIgnoreCase));
  }

  public static string? GetServiceInstance(string[] args)
  {
    string? serviceInstance = null;
    // With no arguments at all the instance defaults to "test".
    if (args.Length == 0)
    {
      serviceInstance = "test";
    }

    for (int i = 0; i < args.Length; i++)
    {
      string arg = args[i];
      // "-instance:name" is matched without regard to case, while "-instance name" needs an exact
      // lower-case match.
      if (arg.StartsWith("-instance:", StringComparison.OrdinalIgnoreCase))
      {
        serviceInstance = arg.Substring("-instance:".Length);
        break;
      }

      if (arg == "-instance")
      {
        if (i + 1 < args.Length)
        {
          string next = args[i + 1];
          // Surrounding quotes are stripped only when something lies between them; a bare "" is
          // kept as given.
          if (next.StartsWith('"') && next.EndsWith('"') && next.Length > 2)
          {
            serviceInstance = next.Substring(1, next.Length - 2);
          }
          else
          {
            serviceInstance = next;
          }

          break;
        }
      }
    }

    return serviceInstance;
  }

  public const bool IGNORE_KEEPALIVE_LOGGING = true;

  public static void Main(string[] args)
  {
    try
    {
      string? instance = GetServiceInstance(args);
      // The instance name becomes part of a file name, so it is refused when blank or when it
      // holds invalid file name characters.
      if(string.IsNullOrWhiteSpace(instance) || instance.IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
      {
        Console.Error.WriteLine("No or invalid instance is set (-instance:instanceName): "+instance);
        Environment.ExitCode = -2;
        return;
      }
      
      Console.WriteLine($"{nameof(TEST_WRITE)}: {TEST_WRITE}");
      Console.WriteLine($"{nameof(IGNORE_KEEPALIVE_LOGGING)}: {IGNORE_KEEPALIVE_LOGGING}");

      ServiceParameters serviceParameters = new ServiceParameters
      {
        ApplicationName = "MES",
        ConfigSection = "MES",
        Instance = instance
      };
      // Called once per machine; each job is made only when the machine's JobTypes list enables
      // it.
      Func<MachineContext, List<IJob>> jobsFactory = (MachineContext machineContext) =>
      {
        var mc = machineContext.Config;
        // Built before the list so the KeepAliveJob factory hands back this same instance.
        var keepAliveJob = new KeepAliveJob(machineContext);
        List<IJob> _jobs = new List<IJob>()
        {
           Service.CreateJobIfEnabled<FinishedOrderJob>(
              mc.JobTypes,
              () => new FinishedOrderJob(machineContext)),
           
           Service.CreateJobIfEnabled<KeepAliveJob>(
              mc.JobTypes,
              () => keepAliveJob),
           
           Service.CreateJobIfEnabled<NewOrderJob>(
              mc.JobTypes,
              () => new NewOrderJob(machineContext)),
           
           Service.CreateJobIfEnabled<ParameterJob>(
              mc.JobTypes,
              () => new ParameterJob(machineContext)),

           Service.CreateJobIfEnabled<PalletInfeedJob>(
              mc.JobTypes,
              () => new PalletInfeedJob(machineContext)),
           
           Service.CreateJobIfEnabled<PalletOutfeedJob>(
              mc.JobTypes,
              () => new PalletOutfeedJob(machineContext)),
           
           Service.CreateJobIfEnabled<ProcessJob>(
              mc.JobTypes,
              () => new ProcessJob(machineContext)),

           Service.CreateJobIfEnabled<StemValidationJob>(
              mc.JobTypes,
              () => new StemValidationJob(machineContext)),
         
           Service.CreateJobIfEnabled<StemCreationJob>(
              mc.JobTypes,
              () => new StemCreationJob(machineContext)),
           
           Service.CreateJobIfEnabled<FinalAssemblyScanJob>(
              mc.JobTypes,
              () => new FinalAssemblyScanJob(machineContext)),
        };

        // CreateJobIfEnabled returns null for jobs that are not enabled, so those entries are
        // dropped here.
        _jobs.RemoveAll(x => x == null);
        return _jobs;
      };

      FileInfo directory = new FileInfo(Process.GetCurrentProcess().MainModule!.FileName ?? Directory.GetCurrentDirectory());
      IConfigurationBuilder configBuilder = new ConfigurationBuilder()
         .SetBasePath(directory.DirectoryName!)
         .AddJsonFile("appsettings.json", optional: false)
         .AddJsonFile($"appsettings.{serviceParameters.Instance}.json", optional: false);

      IConfigurationRoot configuration = configBuilder.Build();

      MESConfig? config = configuration.GetSection(serviceParameters.ConfigSection).Get<MESConfig>()!;
      // Must run before HostFactory.Run, because Service.Start calls Log.Init, which reads the
      // global config.
      MESConfig.SetGlobalConfig(config);

      try
      {
        bool migrate = false;
        // Migration runs only with an "upgrade" argument; a failure is printed and startup goes on
        // regardless.
        if (HasArgument(args, "upgrade") || migrate)
        {
          Console.Write("Running migration... ");
          using MesContextManager dbContext = new MesContextManager(null);
          dbContext.Migrate();
          Console.WriteLine("OK");
        }
      }
      catch (Exception e)
      {
        Console.Error.WriteLine("Exception: " + e.Message);
      }

      TopshelfExitCode rc = HostFactory.Run(host =>
      {
         host.Service<Service>(service =>
         {
            service.ConstructUsing(() => new Service());
            service.WhenStarted(ss => ss.Start(config, serviceParameters, jobsFactory));
            service.WhenStopped(ss => ss.Stop());
         });

         // The instance name lets several copies of the service be installed side by side.
         host.SetInstanceName(instance);
         host.RunAsLocalService();

         host.SetDisplayName("MES");
         host.SetDescription("MES");
         host.SetServiceName("MES");
      });

      // Turns the Topshelf result into its underlying integer for the process exit code.
      Environment.ExitCode = (int)rc;
   }
   catch (Exception ex)
   {
      if(Log.Initialized) Log.WriteException(ex, null);
      else File.WriteAllText(Log.STARTUP_ERROR_LOG_PATH, $"{DateTime.Now} - {ex.Message}\r\n{ex.StackTrace}\r\n");
   }
   finally
   {
      // Still runs when Log.Init never succeeded; Trace then catches the failure itself and writes
      // to standard error.
      Log.Trace("Service exited", null);
   }
   }
  
   private static void OASDValuesChangedAll(string[] Tags, object[] Values, bool[] Qualities, DateTime[] TimeStamps)
   {
   }
}
