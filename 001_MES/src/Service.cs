/*
 * Starts the service by opening the log and building one MachineContext per configured machine,
 * each with its own OPC UA manager and job list. It then starts every machine thread. Stop stops
 * each machine and ignores failures. CreateJobIfEnabled decides from a machine's job type list
 * whether a job is built.
 */
using MES.Jobs;
using MES.Managers;
using MES.Models;
using OpcUA.Common;

namespace MES;

public class Service
{
  /// <summary>
  /// Static, so machines added by Start stay listed for Stop and for the duplicate check.
  /// </summary>
  static List<MachineContext> _machines = new List<MachineContext>();
  
  public void Start(BaseConfig config, ServiceParameters serviceParameters, Func<MachineContext, List<IJob>> jobsFactory)
  {
    try
    {
      System.Diagnostics.Debug.WriteLine("Service started");
      Log.Init();
     
      // With no machines the call returns without starting anything.
      if (config.Machines == null || config.Machines.Length == 0)
      {
        Log.Error("No machines configured", null);
        return;
      }
     
      foreach (MachineConfig machineConfig in config.Machines)
      {
        // A repeated Id aborts startup of every machine, including those already listed, because
        // threads start only after this loop.
        bool alreadyExists = _machines.Any(x => x.Config.Id == machineConfig.Id);
        if (alreadyExists)
        {
          Log.Error($"Machine with ID {machineConfig.Id} is configured multiple times!", null);
          return;
        }
        
        OpcUaManager opcUaManager = new OpcUaManager();
        MachineContext machineContext = new MachineContext(machineConfig, opcUaManager);
        
        List<IJob>? jobs = jobsFactory(machineContext);
        // Drops nulls in case the factory keeps entries for disabled jobs.
        jobs.RemoveAll(x => x == null);
        
        // WorkForId falls back to the machine's own Id when not set.
        string msg = $"Machine({machineConfig.Id}) {machineConfig.Name} (For: {machineConfig.WorkForId ?? machineConfig.Id}) - Jobs total: {jobs.Count}";
      
        var enabledJobsStr = jobs.Select(x => x.GetType().Name);
        Log.Trace(msg +"\r\n - " + string.Join("\r\n - ", enabledJobsStr), machineContext);
        
        machineContext.Jobs = jobs;
        _machines.Add(machineContext);
      }

      foreach (MachineContext machineContext in _machines)
      {
        machineContext.StartInThread();
      }
    }
    catch (Exception ex)
    {
      if (Log.Initialized)
      {
        Log.WriteException(ex, null);
      }
      else
      {
        // Used when Log.Init itself failed, so the error still lands in a file.
        string file = @"c:\temp\" + serviceParameters.ApplicationName + "-StartupError.txt";
        File.AppendAllText(file, DateTime.Now + " - " + ex.Message + "\r\n" + ex.StackTrace + "\r\n");
      }
    }
  }

  public static IJob? CreateJobIfEnabled<T>(string[] jobTypes, Func<T> factory) where T: class, IJob
  {
    string typeName = typeof(T).Name;
    string shortName = typeName;
    // Matches are case-insensitive on "All", on the full type name, or on the name without a
    // trailing "Job". For example, ProcessJob is enabled by "All", "ProcessJob" or "process". An
    // empty list enables nothing.
    if(shortName.EndsWith("Job", StringComparison.OrdinalIgnoreCase)) shortName = shortName.Substring(0,shortName.Length-3);
    
    foreach (string jobType in jobTypes)
    {
      if ("All".Equals(jobType, StringComparison.OrdinalIgnoreCase)) return factory();
      if (typeName.Equals(jobType, StringComparison.OrdinalIgnoreCase)) return factory();
      if (shortName.Equals(jobType, StringComparison.OrdinalIgnoreCase)) return factory();
    }

    return null;
  }
  
  public void Stop()
  {
    System.Diagnostics.Debug.WriteLine("Service stopped");
    try
    {
      foreach (MachineContext machineContext in _machines)
      {
        try
        {
          machineContext.Stop();
        }
        catch
        {
          // ignored
        }
      }
    }
    catch
    {
      // ignored
    }
  }
  
  private static void RunMachine(MachineContext machineContext)
  {
    machineContext.OpcUaManager.Init(machineContext);
  }
}
