/*
 * Writes timestamped entries to an append-mode log file under the configured root folder and
 * echoes them to the console, and to debug output when a debugger is attached. Init must succeed
 * before Trace, Error or WriteException can reach the file. Until then, those calls fail inside
 * their own catch and report to standard error instead. Every entry is built in one shared
 * StringBuilder under a single lock, so concurrent callers cannot interleave their text.
 */
using System.Diagnostics;
using System.Text;
using MES.Models;
using OpcUA.Common;

namespace MES;

public static class Log
{
   public static string BASE_DIRECTORY = AppContext.BaseDirectory;
   /// <summary>
   /// Used when opening the log file fails, so it sits beside the executable rather than in the
   /// configured root folder.
   /// </summary>
   public static string STARTUP_ERROR_LOG_PATH = Path.Combine(BASE_DIRECTORY, "StartupError.txt");

   private static object lockObj = new();

   private static FileStream? fileStream = null;
   private static StreamWriter? fileWriter = null;
   private static StringBuilder stringBuilder = new();
   public static bool Initialized { get; private set; } = false;

   public static void Init()
   {
      // Initialized is set before the attempt, so a failed Init is not retried by later calls even
      // though its exception is rethrown.
      if (Initialized) return;
      Initialized = true;

      try
      {
         lock (lockObj)
         {
            DirectoryInfo rootFolder = new DirectoryInfo(BaseConfig.Global!.RootFolder);
            if (!rootFolder.Exists) rootFolder.Create();

            string logFilePath = Path.Combine(rootFolder.FullName, BaseConfig.Global.LogFileName);
            // FileShare.Read lets other processes read the log while it is open, and AutoFlush
            // pushes each entry to disk at once.
            fileStream = new(logFilePath, FileMode.Append, FileAccess.Write, FileShare.Read);
            fileWriter = new(fileStream) { AutoFlush = true };
         }
         Trace("Service started", null);
      }
      catch (Exception ex)
      {
         File.WriteAllText(STARTUP_ERROR_LOG_PATH, $"{DateTime.Now} - {ex.Message}\r\n{ex.StackTrace}\r\n");
         WriteToErrorConsole("Unable to create/open log file: "+ex.Message);
         throw;
      }
   }

   public static void WriteException(Exception? exception, MachineContext? machineContext)
   {
      try
      {
         lock (lockObj)
         {
            NewLine();
            stringBuilder.Append($"{machineContext?.Config.Name} - Exception ({exception?.GetType()?.Name}): {exception?.Message}\r\n");

            // Walks at most 20 levels of inner exceptions and indents each by three spaces per
            // level, so the second inner one gets six spaces. Because exception is reassigned in
            // the loop, the stack trace appended afterwards is the innermost reached one's.
            int inner = 0;
            while(exception?.InnerException != null && inner < 20)
            {
               inner++;
               exception = exception.InnerException;
               for(int i = 0; i < inner; i++) stringBuilder.Append("   ");
               stringBuilder.Append($"Inner Exception ({exception.GetType().Name}): {exception.Message}\r\n");
            }

            stringBuilder.Append(exception?.StackTrace);
            stringBuilder.Append("\r\n");

            fileWriter!.Write(stringBuilder);
            WriteToConsole(stringBuilder);
         }
      }
      catch (Exception writeException)
      {
         WriteToErrorConsole($"Exception when logging: {writeException.Message}\r\n{writeException.StackTrace}\r\n"+
                       $"{exception?.Message}\r\n{exception?.StackTrace}\r\n");
      }
   }

   public static void Error(string str, MachineContext? machineContext)
   {
      Trace(str, machineContext, ConsoleColor.Red);
   }

   public static void Trace(string str, MachineContext? machineContext, ConsoleColor? consoleColor = null)
   {
      try
      {
         lock (lockObj)
         {
            NewLine();
            stringBuilder.Append($"{machineContext?.Config.Name} - {str}\r\n\r\n");

            fileWriter!.Write(stringBuilder);
            WriteToConsole(stringBuilder, consoleColor);
         }
      }
      catch (Exception writeException)
      {
         WriteToErrorConsole($"Exception when logging: {writeException.Message}\r\n{writeException.StackTrace}\r\n");
      }
   }

   private static void NewLine()
   {
      // Clearing here lets the one shared builder be reused for each entry, so callers must hold
      // lockObj.
      stringBuilder.Clear();
      stringBuilder.Append($"[{DateTime.Now.ToMesDateTime()}] ");
   }
   
   private static void WriteToErrorConsole(string str)
   {
      if (Debugger.IsAttached) Debug.Write(str);

      Console.ForegroundColor = ConsoleColor.Red;
      Console.Error.Write(str);
   }
   
   private static void WriteToConsole(StringBuilder stringBuilder, ConsoleColor? consoleColor = null)
   {
      if (Debugger.IsAttached) Debug.Write(stringBuilder);

      if (consoleColor != null) Console.ForegroundColor = (ConsoleColor)consoleColor;

      Console.Out.Write(stringBuilder);

      // Resets to white, not to the color used before.
      if (consoleColor != null) Console.ForegroundColor = ConsoleColor.White;
   }
}
