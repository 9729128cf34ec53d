/*
 * Tests the data layer against SQLite: the migrated schema and a repeat migration, rows tied to a
 * machine, and the order, recipe, scan and stem managers. Each test takes a machine from TestLine
 * and works through a MesContextManager built for it, saving with SaveChanges before it reads
 * back. The first test instead reads the table list straight from the database file.
 */
using MES.DAL;
using MES.Models.DAL;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace MES.Tests;

public class DatabaseTests
{
   /// <summary>
   /// Lists the names of all tables in the file at the fixed path, sorted by name, so that the
   /// lists from two calls can be compared item by item with Assert.Equal.
   /// </summary>
   private static List<string> Tables()
   {
      using var connection = new SqliteConnection("Data Source=c:\\MES\\db.sqlite");
      connection.Open();
      using var command = new SqliteCommand("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name", connection);
      using var reader = command.ExecuteReader();
      var tables = new List<string>();
      while (reader.Read()) tables.Add(reader.GetString(0));
      return tables;
   }

   [Fact]
   public void Upgrade_CreatesEveryTableAndRunsAgainWithoutChange()
   {
      // TestLine migrated a new SQLite file once for the whole run, as "upgrade" does.
      TestLine.Machine();
      var tables = Tables();
      // Subset, not equality: other tables may exist, but each of these eight must be there.
      Assert.Subset(tables.ToHashSet(), new HashSet<string> { "FinalAssemblyScans", "Orders", "PalletInFeeds", "PalletOutFeeds", "ProcessDatas", "Recipes", "Stems", "__EFMigrationsHistory" });

      // Migrating the same file a second time must add, drop or rename no table, which the
      // comparison with the first list below checks.
      using (var db = new MesContextManager(null!))
         db.Migrate();

      Assert.Equal(tables, Tables());
   }

   [Fact]
   public void Rows_BelongToTheMachineTheyAreAddedFor_AndToTheMachinesWorkingForIt()
   {
      var machine = TestLine.Machine();
      var helper = TestLine.Machine(workForId: machine.Config.Id);
      var other = TestLine.Machine();

      using (var db = new MesContextManager(machine))
      {
         // The row names the other machine, yet the reads below expect it stored under the machine
         // whose context added it. It must be visible to the helper that works for that machine
         // and hidden from the other one.
         PalletInFeedDalManager.Create(db, new PalletInfeed { PalletID = "P-1", AmountOfUnloadedParts = 3, MachineId = other.Config.Id });
         db.SaveChanges();
      }

      using (var db = new MesContextManager(helper))
         Assert.Equal(machine.Config.Id, db.PalletInFeeds.Single().MachineId);
      using (var db = new MesContextManager(other))
         Assert.Empty(db.PalletInFeeds);
   }

   [Fact]
   public void Orders_TheOldestUnfinishedIsTheLowestUnfinishedId()
   {
      using var db = new MesContextManager(TestLine.Machine());
      // Inserted in this order, O-2 gets a lower id than O-3, and O-1 is passed over as finished,
      // so the oldest unfinished order is O-2.
      foreach (var (number, finished) in new[] { ("O-1", true), ("O-2", false), ("O-3", false) })
         OrderDalManager.Create(db, new Order { OrderNumber = number, Finished = finished, DataJson = "{}", FinishedDataJson = "" });
      db.SaveChanges();

      Assert.Equal("O-2", OrderDalManager.GetOldestUnfinished(db).OrderNumber);
   }

   [Fact]
   public void Recipes_UpdateAddsTheNextVersion_AndNothingForAnUnknownIndex()
   {
      using var db = new MesContextManager(TestLine.Machine());
      RecipeDalManager.Create(db, new Recipe { IndexName = "R-1", DataJson = "{\"v\":1}" });
      db.SaveChanges();

      // The created recipe counts as version 1, so updating R-1 gives version 2. An unknown index
      // gives null and, as the version list below shows, adds no row.
      Assert.Equal(2, RecipeDalManager.Update(db, "R-1", "{\"v\":2}").Version);
      db.SaveChanges();
      Assert.Null(RecipeDalManager.Update(db, "R-2", "{}"));

      Assert.Equal(new[] { 1, 2 }, db.Recipes.OrderBy(x => x.Version).Select(x => x.Version));
      Assert.Equal("{\"v\":2}", RecipeDalManager.GetLatest(db, "R-1").DataJson);
   }

   [Fact]
   public void FinalAssemblyScans_TheSameScanRefreshesItsRow()
   {
      using var db = new MesContextManager(TestLine.Machine());
      FinalAssemblyScanDalManager.CreateOrUpdate(db, new FinalAssemblyScan { DMC = "D-1", ProductionOrder = "PO-1", IndexNumber = "I-1" });
      db.SaveChanges();
      // Kept for comparison with the time after a second scan with the same DMC, production order
      // and index number, which must update this one row rather than add another.
      var created = db.FinalAssemblyScans.Single().LastUpdatedDateTime;

      FinalAssemblyScanDalManager.CreateOrUpdate(db, new FinalAssemblyScan { DMC = "D-1", ProductionOrder = "PO-1", IndexNumber = "I-1" });
      db.SaveChanges();

      Assert.True(db.FinalAssemblyScans.Single().LastUpdatedDateTime > created);
   }

   /// <summary>
   /// Each case leaves one value empty or null, and Create must throw a plain Exception whose
   /// message names that value.
   /// </summary>
   [Theory]
   [InlineData("", "PO-1", "I-1", "DMC not set")]
   [InlineData("D-1", "", "I-1", "ProductionOrder not set")]
   [InlineData("D-1", "PO-1", null, "IndexNumber not set")]
   public void Stems_CreateRefusesAMissingValue(string dmc, string productionOrder, string? indexNumber, string message)
   {
      using var db = new MesContextManager(TestLine.Machine());
      var stem = new Stem { DMC = dmc, ProductionOrder = productionOrder, IndexNumber = indexNumber };
      Assert.Equal(message, Assert.Throws<Exception>(() => StemDalManager.Create(db, stem)).Message);
   }

   [Fact]
   public void Stems_ASecondStemWithTheSameDmcFailsAtSave()
   {
      using var db = new MesContextManager(TestLine.Machine());
      StemDalManager.Create(db, new Stem { DMC = "D-1", ProductionOrder = "PO-1", IndexNumber = "I-1" });
      db.SaveChanges();
      // Create accepts the second stem with DMC D-1; the duplicate is refused only when
      // SaveChanges writes it, as a DbUpdateException.
      StemDalManager.Create(db, new Stem { DMC = "D-1", ProductionOrder = "PO-2", IndexNumber = "I-2" });

      Assert.Throws<DbUpdateException>(() => db.SaveChanges());
   }
}
