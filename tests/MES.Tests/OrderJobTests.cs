/*
 * Tests the order and recipe jobs against a TestLine. Orders and recipes are put into the database
 * directly or through the jobs, and a handshake on the job's trigger runs the job. The test then
 * checks the FromMES flags, the values written to the PLC and the stored rows. New orders come
 * from the stored DataJson, finished orders are marked in the database, and recipes are created,
 * versioned and written back to the PLC.
 */
using MES.DAL;
using MES.Jobs;
using MES.Models.DAL;

namespace MES.Tests;

public class OrderJobTests
{
   private const string NewOrder = "dataOrderInfo.MES.NewOrder";
   private const string FinishedOrder = "dataOrderInfo.MES.FinishedOrder";
   private const string Parameter = "dataParameterMES";

   /// <summary>
   /// Stores an order whose DataJson lists three PLC values under the NewOrder Order block, giving
   /// the new order job data to write. For AddOrder(line, "O-2") they are sOrderNumber "O-2",
   /// diAmountToProduce 250 and iInfeedPositionBody1 2.
   /// </summary>
   private static void AddOrder(TestLine line, string number, bool finished = false)
   {
      using var db = line.Db();
      // Builds one JSON item. The $$ raw string keeps single braces literal and interpolates only
      // double-braced parts. Each path segment of NodeIdValue is wrapped in escaped double quotes,
      // with namespace index 3 and the type code as given.
      string item(string name, int type, object value) =>
         $$"""{"NodeIdValue":"\"dataOrderInfo\".\"MES\".\"NewOrder\".\"Order\".\"{{name}}\"","NodeIdNamespaceIndex":3,"Type":{{type}},"Value":{{value}}}""";
      OrderDalManager.Create(db, new Order
      {
         OrderNumber = number,
         Finished = finished,
         DataJson = $$"""{"Items":[{{item("sOrderNumber", 12, $"\"{number}\"")}},{{item("diAmountToProduce", 6, 250)}},{{item("iInfeedPositionBody1", 4, 2)}}]}""",
         FinishedDataJson = ""
      });
      db.SaveChanges();
   }

   [Fact]
   public void NewOrder_WritesTheOldestUnfinishedOrder()
   {
      using var line = new TestLine(context => new NewOrderJob(context));
      AddOrder(line, "O-1", finished: true);
      AddOrder(line, "O-2");
      AddOrder(line, "O-3");

      // O-1 is finished, so the job must load O-2, the oldest unfinished order, and write its
      // three items to the PLC, where they read back as text.
      line.Handshake($"{NewOrder}.Interface.ToMES.bNewOrderPosible", $"{NewOrder}.Interface.FromMES.bNewOrderLoaded", $"{NewOrder}.Interface.FromMES.bError");

      Assert.Equal("True", line.Get($"{NewOrder}.Interface.FromMES.bNewOrderLoaded"));
      Assert.Equal("False", line.Get($"{NewOrder}.Interface.FromMES.bError"));
      Assert.Equal("O-2", line.Get($"{NewOrder}.Order.sOrderNumber"));
      Assert.Equal("250", line.Get($"{NewOrder}.Order.diAmountToProduce"));
      Assert.Equal("2", line.Get($"{NewOrder}.Order.iInfeedPositionBody1"));
   }

   [Fact]
   public void NewOrder_WithoutAnUnfinishedOrder_AnswersAnErrorAndWritesNoOrder()
   {
      using var line = new TestLine(context => new NewOrderJob(context));

      line.Handshake($"{NewOrder}.Interface.ToMES.bNewOrderPosible", $"{NewOrder}.Interface.FromMES.bNewOrderLoaded", $"{NewOrder}.Interface.FromMES.bError");

      Assert.Equal("True", line.Get($"{NewOrder}.Interface.FromMES.bError"));
      Assert.Equal("No unfinished order exists", line.Get($"{NewOrder}.Interface.FromMES.sErrorCause"));
      // Every write the MES made lies under the FromMES interface, so no order value was written
      // to the PLC.
      Assert.All(line.Written, write => Assert.StartsWith($"{NewOrder}.Interface.FromMES.", write));
   }

   [Fact]
   public void FinishedOrder_MarksTheOrderFinishedAndStoresItsData()
   {
      using var line = new TestLine(context => new FinishedOrderJob(context));
      AddOrder(line, "O-7");
      line.Set($"{FinishedOrder}.Order.sOrderNumber", "O-7");
      // The produced amount must end up in FinishedDataJson. The expected text has a space after
      // the colon, so the assertion depends on how the job lays out that JSON.
      line.Set($"{FinishedOrder}.Order.diAmountProducedOK", 97);

      line.Handshake($"{FinishedOrder}.Interface.ToMES.bReportOrderFinished", $"{FinishedOrder}.Interface.FromMES.bOrderDataSaved", $"{FinishedOrder}.Interface.FromMES.bError");

      Assert.Equal("True", line.Get($"{FinishedOrder}.Interface.FromMES.bOrderDataSaved"));
      using var db = line.Db();
      var order = OrderDalManager.GetByOrderNumber(db, "O-7");
      Assert.True(order.Finished);
      Assert.NotNull(order.FinishedDateTime);
      Assert.Contains("\"Value\": 97", order.FinishedDataJson);
   }

   [Fact]
   public void FinishedOrder_RefusesAnUnknownOrAlreadyFinishedOrder()
   {
      using var line = new TestLine(context => new FinishedOrderJob(context));
      AddOrder(line, "O-8", finished: true);
      string trigger = $"{FinishedOrder}.Interface.ToMES.bReportOrderFinished";
      string[] answers = { $"{FinishedOrder}.Interface.FromMES.bOrderDataSaved", $"{FinishedOrder}.Interface.FromMES.bError" };

      line.Set($"{FinishedOrder}.Order.sOrderNumber", "O-8");
      line.Handshake(trigger, answers);
      // O-8 is stored as finished and O-9 not at all; both are refused with a cause and, as
      // checked for O-9, with the error flag.
      Assert.Contains("has already been marked as finished", line.Get($"{FinishedOrder}.Interface.FromMES.sErrorCause"));

      line.Set($"{FinishedOrder}.Order.sOrderNumber", "O-9");
      line.Handshake(trigger, answers);
      Assert.Equal("Order 'O-9' not found", line.Get($"{FinishedOrder}.Interface.FromMES.sErrorCause"));
      Assert.Equal("True", line.Get($"{FinishedOrder}.Interface.FromMES.bError"));
   }

   /// <summary>
   /// The four flags through which the parameter job can answer: one for each of the three
   /// requests, plus the error flag.
   /// </summary>
   private static readonly string[] RecipeAnswers =
   {
      $"{Parameter}.Interface.FromMES.bRecipeCreated", $"{Parameter}.Interface.FromMES.bRecipeUpdated",
      $"{Parameter}.Interface.FromMES.bRecipeDataLoaded", $"{Parameter}.Interface.FromMES.bError"
   };

   /// <summary>
   /// Sets all three request flags to False first, so that only the named one is True when its
   /// handshake runs.
   /// </summary>
   private static void Recipe(TestLine line, string trigger)
   {
      foreach (string other in new[] { "bCreateRecipe", "bUpdateRecipe", "bRequestRecipe" })
         line.Set($"{Parameter}.Interface.ToMES.{other}", false);
      line.Handshake($"{Parameter}.Interface.ToMES.{trigger}", RecipeAnswers);
   }

   [Fact]
   public void Parameter_CreatesUpdatesAndRequestsARecipe()
   {
      using var line = new TestLine(context => new ParameterJob(context));
      line.Set($"{Parameter}.Interface.ToMES.sIndexName", "IDX-1");
      line.Set($"{Parameter}.ParameterData.rWeldCurrent", 12.5);
      line.Set($"{Parameter}.ParameterData.sProgram", "P1");

      Recipe(line, "bCreateRecipe");
      Assert.Equal("True", line.Get($"{Parameter}.Interface.FromMES.bRecipeCreated"));

      // The update stores version 2 with the new weld current.
      line.Set($"{Parameter}.ParameterData.rWeldCurrent", 13.25);
      Recipe(line, "bUpdateRecipe");
      Assert.Equal("True", line.Get($"{Parameter}.Interface.FromMES.bRecipeUpdated"));
      using (var db = line.Db())
      {
         var latest = RecipeDalManager.GetLatest(db, "IDX-1");
         Assert.Equal(2, latest.Version);
         Assert.Contains("13.25", latest.DataJson);
      }

      // The PLC values are changed before the request, so the values read afterwards can only be
      // the latest recipe's, 13.25 and P1, written back by the job.
      line.Set($"{Parameter}.ParameterData.rWeldCurrent", 99);
      line.Set($"{Parameter}.ParameterData.sProgram", "P9");
      Recipe(line, "bRequestRecipe");
      Assert.Equal("True", line.Get($"{Parameter}.Interface.FromMES.bRecipeDataLoaded"));
      Assert.Equal("13.25", line.Get($"{Parameter}.ParameterData.rWeldCurrent"));
      Assert.Equal("P1", line.Get($"{Parameter}.ParameterData.sProgram"));
   }

   [Fact]
   public void Parameter_AnswersErrorsForAnExistingUnknownOrMissingIndex()
   {
      using var line = new TestLine(context => new ParameterJob(context));
      using (var db = line.Db())
      {
         RecipeDalManager.Create(db, new Recipe { IndexName = "IDX-1", DataJson = "{\"Items\":[]}" });
         db.SaveChanges();
      }
      // An existing index for create, an unknown one for update and request, and an empty one;
      // each must be refused with its own cause.
      var cases = new[]
      {
         ("IDX-1", "bCreateRecipe", "Recipe with IndexName 'IDX-1' already exists"),
         ("IDX-2", "bUpdateRecipe", "Recipe with IndexName 'IDX-2' does not exist"),
         ("IDX-2", "bRequestRecipe", "Could not find Recipe for IndexName 'IDX-2'"),
         ("", "bCreateRecipe", "No indexName received"),
      };

      foreach (var (index, trigger, cause) in cases)
      {
         line.Set($"{Parameter}.Interface.ToMES.sIndexName", index);
         Recipe(line, trigger);
         Assert.Equal("True", line.Get($"{Parameter}.Interface.FromMES.bError"));
         Assert.Equal(cause, line.Get($"{Parameter}.Interface.FromMES.sErrorCause"));
      }

      // None of the refused requests may add a version to IDX-1.
      using (var db = line.Db())
         Assert.Equal(1, RecipeDalManager.GetLatest(db, "IDX-1").Version);
   }
}
