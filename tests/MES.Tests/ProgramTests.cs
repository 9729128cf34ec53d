/*
 * Tests three static entry points: how the instance name is read from the arguments, the exit code
 * Main sets for a bad instance, and which configured job type names enable a job.
 */
using MES.Jobs;

namespace MES.Tests;

public class ProgramTests
{
   /// <summary>
   /// The cases show the flag is matched in any case, either with a colon or with the next
   /// argument. Surrounding quotes are stripped, but a bare pair stays. No arguments gives "test",
   /// and arguments without the flag give null.
   /// </summary>
   [Theory]
   [InlineData(new string[0], "test")]
   [InlineData(new[] { "-INSTANCE:Line2", "upgrade" }, "Line2")]
   [InlineData(new[] { "upgrade", "-instance", "Line3" }, "Line3")]
   [InlineData(new[] { "-instance", "\"Line4\"" }, "Line4")]
   [InlineData(new[] { "-instance", "\"\"" }, "\"\"")]
   [InlineData(new[] { "upgrade" }, null)]
   public void GetServiceInstance_ReadsTheInstanceArgument(string[] args, string? expected)
   {
      Assert.Equal(expected, Program.GetServiceInstance(args));
   }

   [Theory]
   [InlineData("-instance:")]
   [InlineData("-instance:a/b")]
   public void Main_RefusesABlankOrInvalidInstance(string argument)
   {
      try
      {
         Program.Main(new[] { argument });
         Assert.Equal(-2, Environment.ExitCode);
      }
      finally
      {
         // Environment.ExitCode is process-wide, so it is reset to keep -2 from leaking into later
         // tests or the test host's exit.
         Environment.ExitCode = 0;
      }
   }

   [Theory]
   [InlineData("All", true)]
   [InlineData("palletinfeedjob", true)]
   [InlineData("PalletInfeed", true)]
   [InlineData("PalletOutfeed", false)]
   public void CreateJobIfEnabled_MatchesAllTheFullOrTheShortName(string jobType, bool created)
   {
      // "All", the class name in any case, or the name without the Job suffix creates the job;
      // another job's name does not.
      IJob? job = Service.CreateJobIfEnabled<PalletInfeedJob>(new[] { jobType }, () => new PalletInfeedJob(TestLine.Machine()));
      Assert.Equal(created, job != null);
   }
}
