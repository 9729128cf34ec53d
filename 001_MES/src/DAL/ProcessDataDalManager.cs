/*
 * Stages process-data rows with a UTC creation time and looks them up by stem RFID within the
 * current machine.
 */
using MES.Models.DAL;
using System;

namespace MES.DAL
{
  internal static class ProcessDataDalManager
  {
    public static void Create(MesContextManager db, ProcessData processData)
    {
      var now = DateTime.UtcNow;

      processData.Id = 0;
      processData.CreatedDateTime = now;

      db.Add(processData);
    }

    public static ProcessData GetByStemRfId(MesContextManager db, string stemRfId)
    {
      // Without an ordering, which row comes back when several share the RFID is not defined. The
      // result is null when none match.
      var processData = db.ProcessDatas.Where(x => x.StemRfId == stemRfId).FirstOrDefault();

      return processData;
    }
  }
}
