/*
 * Runs each line job against a TestLine. The test sets the ToMES values on the simulated PLC, runs
 * the handshake on the job's trigger, and then checks the FromMES answers and the rows in the
 * database. The refusal cases reuse the same line after the success case, so they see what the
 * first handshake stored. Get returns every value as text, so answers are compared as strings such
 * as "True" or "0".
 */
using MES.DAL;
using MES.Jobs;
using MES.Models.DAL;

namespace MES.Tests;

public class LineJobTests
{
   private const string Infeed = "dataInfeedPalletMes.Interface";
   private const string Outfeed = "dataOufeedPalletMes.Interface";
   private const string Process = "dataProcessDataMES";
   private const string StemCreation = "dataStemCreationMES.Interface";
   private const string StemValidation = "dataStemValidationMES.Interface";
   private const string FinalAssembly = "dataFinalAssembly.Interface";

   [Fact]
   public void PalletInfeed_StoresThePallet_AndRefusesAnEmptyPalletId()
   {
      using var line = new TestLine(context => new PalletInfeedJob(context));
      line.Set($"{Infeed}.ToMES.sPalletID", "PAL-1");
      line.Set($"{Infeed}.ToMES.iAmountOfUnloadedParts", 12);

      // Answered either by the stored flag or by the error flag; the assertion that follows tells
      // which one the job set.
      line.Handshake($"{Infeed}.ToMES.bPalletInfoAvailable", $"{Infeed}.FromMES.bPalletInfoStored", $"{Infeed}.FromMES.bError");
      Assert.Equal("True", line.Get($"{Infeed}.FromMES.bPalletInfoStored"));
      using (var db = line.Db())
      {
         var pallet = Assert.Single(db.PalletInFeeds);
         Assert.Equal(("PAL-1", 12), (pallet.PalletID, pallet.AmountOfUnloadedParts));
      }

      // With an empty pallet id the job must refuse the pallet, give a cause, and store no second
      // row.
      line.Set($"{Infeed}.ToMES.sPalletID", "");
      line.Handshake($"{Infeed}.ToMES.bPalletInfoAvailable", $"{Infeed}.FromMES.bPalletInfoStored", $"{Infeed}.FromMES.bError");
      Assert.Equal("No Pallet ID was set", line.Get($"{Infeed}.FromMES.sErrorCause"));
      using (var db = line.Db())
         Assert.Single(db.PalletInFeeds);
   }

   [Fact]
   public void PalletOutfeed_StoresThePallet_AndRefusesAnEmptyPalletId()
   {
      using var line = new TestLine(context => new PalletOutfeedJob(context));
      line.Set($"{Outfeed}.ToMES.sPalletID", "PAL-2");
      line.Set($"{Outfeed}.ToMES.iQuantityWeldedValves", 40);
      line.Set($"{Outfeed}.ToMES.sVariantName", "Var-A");
      line.Set($"{Outfeed}.ToMES.sOrderNumber", "O-100");

      line.Handshake($"{Outfeed}.ToMES.bPalletInfoAvailable", $"{Outfeed}.FromMES.bPalletInfoStored", $"{Outfeed}.FromMES.bError");
      Assert.Equal("True", line.Get($"{Outfeed}.FromMES.bPalletInfoStored"));
      using (var db = line.Db())
      {
         var pallet = Assert.Single(db.PalletOutFeeds);
         Assert.Equal(("PAL-2", 40, "Var-A", "O-100"), (pallet.PalletID, pallet.QuantityWeldedValves, pallet.VariantName, pallet.OrderNumber));
      }

      line.Set($"{Outfeed}.ToMES.sPalletID", "");
      line.Handshake($"{Outfeed}.ToMES.bPalletInfoAvailable", $"{Outfeed}.FromMES.bPalletInfoStored", $"{Outfeed}.FromMES.bError");
      Assert.Equal("No Pallet ID was set", line.Get($"{Outfeed}.FromMES.sErrorCause"));
   }

   [Fact]
   public void Process_StoresTheDataOncePerStem()
   {
      using var line = new TestLine(context => new ProcessJob(context));
      string trigger = $"{Process}.Interface.ToMES.bProcessInfoAvailable";
      string[] answers = { $"{Process}.Interface.FromMES.bProcessInfoStored", $"{Process}.Interface.FromMES.bError" };
      line.Set($"{Process}.ProcessData.sStemRfID", "RF-1");
      // The weld depth must reach the stored DataJson as 1.75, which the lookup by stem RF id
      // checks below.
      line.Set($"{Process}.ProcessData.rWeldDepth", 1.75);

      line.Handshake(trigger, answers);
      Assert.Equal("True", line.Get($"{Process}.Interface.FromMES.bProcessInfoStored"));
      using (var db = line.Db())
         Assert.Contains("1.75", ProcessDataDalManager.GetByStemRfId(db, "RF-1").DataJson);

      // A second handshake for the same stem RF-1 is refused, as is one with no RF id; after both,
      // only the first row exists.
      line.Handshake(trigger, answers);
      Assert.Equal("Process data for Stem Rf ID 'RF-1' alread exists", line.Get($"{Process}.Interface.FromMES.sErrorCause"));

      line.Set($"{Process}.ProcessData.sStemRfID", "");
      line.Handshake(trigger, answers);
      Assert.Equal("Stem Rf ID not set", line.Get($"{Process}.Interface.FromMES.sErrorCause"));
      using (var db = line.Db())
         Assert.Single(db.ProcessDatas);
   }

   /// <summary>
   /// Sets the DMC, production order and index number that the stem creation and final assembly
   /// blocks both read.
   /// </summary>
   private static void SetScan(TestLine line, string block, string dmc, string productionOrder, string indexNumber)
   {
      line.Set($"{block}.ToMES.sDMC", dmc);
      line.Set($"{block}.ToMES.sProductionOrder", productionOrder);
      line.Set($"{block}.ToMES.sIndexNumber", indexNumber);
   }

   /// <summary>
   /// Checks the alarm code, the values the MES echoes back and its message. For a missing value
   /// the echoed fields are expected blank.
   /// </summary>
   private static void AssertAnswer(TestLine line, string block, string alarmCode, string dmc, string productionOrder, string indexNumber, string message)
   {
      Assert.Equal(alarmCode, line.Get($"{block}.FromMES.iAlarmCode"));
      Assert.Equal((dmc, productionOrder, indexNumber, message),
         (line.Get($"{block}.FromMES.sDMC"), line.Get($"{block}.FromMES.sProductionOrder"), line.Get($"{block}.FromMES.sIndexNumber"), line.Get($"{block}.FromMES.sErrorMessage")));
   }

   [Fact]
   public void StemCreation_StoresAStem_AndRefusesADuplicateOrMissingValue()
   {
      using var line = new TestLine(context => new StemCreationJob(context));
      // These blocks have a single done flag; success or failure is reported through iAlarmCode
      // and sErrorMessage instead of an error flag.
      string trigger = $"{StemCreation}.ToMES.bStemCreate", done = $"{StemCreation}.FromMES.bStemProcessed";
      SetScan(line, StemCreation, "DMC-1", "PO-7", "IDX-3");

      line.Handshake(trigger, done);
      AssertAnswer(line, StemCreation, "0", "DMC-1", "PO-7", "IDX-3", "");
      using (var db = line.Db())
         Assert.Equal("IDX-3", StemDalManager.GetByDMC(db, "DMC-1").IndexNumber);

      // The same scan again gives alarm code 2 with the values still echoed. A missing production
      // order then gives alarm code 1 with all three echoed fields blank, and still a single stem.
      line.Handshake(trigger, done);
      AssertAnswer(line, StemCreation, "2", "DMC-1", "PO-7", "IDX-3", "Duplicate DMC");

      SetScan(line, StemCreation, "DMC-2", "", "IDX-3");
      line.Handshake(trigger, done);
      AssertAnswer(line, StemCreation, "1", "", "", "", "No ProductionOrder value was set");
      using (var db = line.Db())
         Assert.Single(db.Stems);
   }

   [Fact]
   public void StemValidation_AnswersTheIndexNumberOfAStoredStem_OrAnError()
   {
      using var line = new TestLine(context => new StemValidationJob(context));
      // The stem is stored straight through the database, so the job only has to find it.
      using (var db = line.Db())
      {
         StemDalManager.Create(db, new Stem { DMC = "DMC-5", ProductionOrder = "PO-1", IndexNumber = "IDX-5" });
         db.SaveChanges();
      }
      string trigger = $"{StemValidation}.ToMES.bRequestStemValidation";
      string[] answers = { $"{StemValidation}.FromMES.bStemValidationDone", $"{StemValidation}.FromMES.bError" };

      line.Set($"{StemValidation}.ToMES.sDMC", "DMC-5");
      line.Handshake(trigger, answers);
      Assert.Equal("True", line.Get($"{StemValidation}.FromMES.bStemValidationDone"));
      Assert.Equal("IDX-5", line.Get($"{StemValidation}.FromMES.sStemIndexNumber"));

      // DMC-6 was never stored, so the job answers through the error flag with a cause naming the
      // DMC.
      line.Set($"{StemValidation}.ToMES.sDMC", "DMC-6");
      line.Handshake(trigger, answers);
      Assert.Equal("True", line.Get($"{StemValidation}.FromMES.bError"));
      Assert.Equal("No STEM found for DMC 'DMC-6'", line.Get($"{StemValidation}.FromMES.sErrorCause"));
   }

   [Fact]
   public void FinalAssemblyScan_StoresOrRefreshesTheScan_AndRefusesAMissingValue()
   {
      using var line = new TestLine(context => new FinalAssemblyScanJob(context));
      string trigger = $"{FinalAssembly}.ToMES.bScanned", done = $"{FinalAssembly}.FromMES.bScanProcessed";
      SetScan(line, FinalAssembly, "DMC-1", "PO-7", "IDX-3");

      line.Handshake(trigger, done);
      AssertAnswer(line, FinalAssembly, "0", "DMC-1", "PO-7", "IDX-3", "");
      // The time of the first scan, compared below with the time after the same scan is handled
      // again.
      DateTime firstUpdate;
      using (var db = line.Db())
         firstUpdate = Assert.Single(db.FinalAssemblyScans).LastUpdatedDateTime;

      // The same scan again keeps a single row and moves its update time forward.
      line.Handshake(trigger, done);
      using (var db = line.Db())
         Assert.True(Assert.Single(db.FinalAssemblyScans).LastUpdatedDateTime > firstUpdate);

      // An empty DMC gives alarm code 1 and blank echoed fields, as the missing production order
      // does in stem creation.
      SetScan(line, FinalAssembly, "", "PO-7", "IDX-3");
      line.Handshake(trigger, done);
      AssertAnswer(line, FinalAssembly, "1", "", "", "", "No DMC value was set");
   }
}
