using MES.DAL;
using MES.Jobs;
using MES.Managers;
using MES.Models;
using OpcUA.Common;
using PlcSim;

namespace MES.Tests;

/// <summary>
/// A machine of the MES joined as the service joins it (MachineContext, OpcUaManager, the jobs
/// under test, started in its thread) to a PlcSim line in this process on a free port.
/// </summary>
public sealed class TestLine : IDisposable
{
   private static readonly string Folder = Directory.CreateTempSubdirectory("mes-tests").FullName;
   private static int _lastMachineId = 100;
   private readonly List<string> _written = new();

   static TestLine()
   {
      MESConfig.SetGlobalConfig(new MESConfig { RootFolder = Folder, LogFileName = "MES.log", CacheFolder = Folder });
      Log.Init();
      // The SQLite stand-in's fixed path is a file in the working directory: start each run on a new one.
      File.Delete("c:\\MES\\db.sqlite");
      using var db = new MesContextManager(null!);
      db.Migrate();
   }

   /// <summary>A machine with an id of its own, so that its rows are apart from other tests' rows.</summary>
   public static MachineContext Machine(int port = 0, int? workForId = null)
   {
      int id = Interlocked.Increment(ref _lastMachineId);
      return new(new MachineConfig(id, workForId, $"Machine {id}", new[] { "All" }, new OpcUaConnectionConfig($"opc.tcp://127.0.0.1:{port}", 3)), new OpcUaManager());
   }

   public TestLine(params Func<MachineContext, IJob>[] jobs)
   {
      Plc = new PlcServer(0);
      Plc.MesWrote += (path, value) => { lock (_written) _written.Add(PlcServer.Format(path, value)); };
      Plc.Start();
      Context = Machine(Plc.Port);
      Context.Jobs = jobs.Select(job => job(Context)).ToList();
      Context.StartInThread();
   }

   public PlcServer Plc { get; }
   public MachineContext Context { get; }

   public MesContextManager Db() => new(Context);

   public void Set(string path, object value)
   {
      Assert.StartsWith(path + " = ", Plc.Execute($"set {path} {value}"));
   }

   public string Get(string path) => Plc.Execute($"get {path}").Substring(path.Length + 3);

   /// <summary>
   /// Pulses the trigger (false, then true) as the line does and waits until the MES has written
   /// true to one of the answer flags.
   /// </summary>
   public void Handshake(string trigger, params string[] answerFlags)
   {
      ClearWrites();
      Set(trigger, false);
      Set(trigger, true);
      WaitForWrite(answerFlags.Select(flag => flag + " = True").ToArray());
   }

   public void WaitForWrite(params string[] anyOf)
   {
      var deadline = DateTime.UtcNow.AddSeconds(15);
      while (DateTime.UtcNow < deadline)
      {
         lock (_written)
            if (_written.Any(anyOf.Contains))
               return;
         Thread.Sleep(20);
      }
      lock (_written)
         Assert.Fail($"The MES wrote none of [{string.Join(", ", anyOf)}]; it wrote [{string.Join(", ", _written)}]");
   }

   public string[] Written
   {
      get { lock (_written) return _written.ToArray(); }
   }

   public void ClearWrites()
   {
      lock (_written) _written.Clear();
   }

   public void Dispose()
   {
      Context.Stop();
      Plc.Dispose();
   }
}
