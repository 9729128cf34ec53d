/*
 * Upserts final-assembly scan records keyed by the triple of DMC, production order and index
 * number on the context passed in. CreateOrUpdate looks for a matching row with Get. If there is
 * none, it validates and adds the incoming object. Otherwise it only refreshes the stored row's
 * LastUpdatedDateTime. Nothing here saves, so the changes persist only when the caller saves the
 * context.
 */
#nullable disable
using MES.Models.DAL;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;

namespace MES.DAL;

static class FinalAssemblyScanDalManager
{
    public static void CreateOrUpdate(MesContextManager db, FinalAssemblyScan finalAssemblyScan)
    {
        // A null or empty key part simply finds no row here and goes on to Create, which then
        // throws.
        var dbFinalAssemblyScan = Get(db, finalAssemblyScan.DMC, finalAssemblyScan.ProductionOrder, finalAssemblyScan.IndexNumber);
        if (dbFinalAssemblyScan == null)
        {
            Create(db, finalAssemblyScan);
        }
        else Update(db, dbFinalAssemblyScan);
    }

    private static void Update(MesContextManager db, FinalAssemblyScan dbFinalAssemblyScan)
    {
        // Only the stored row's timestamp changes; no field of the incoming scan is copied onto
        // it.
        dbFinalAssemblyScan.LastUpdatedDateTime = DateTime.UtcNow;
    }

    private static void Create(MesContextManager db, FinalAssemblyScan finalAssemblyScan)
    {
        DateTime now = DateTime.UtcNow;

        // Resetting the key to zero means a caller-supplied Id is not reused for the new row.
        finalAssemblyScan.Id = 0;
        finalAssemblyScan.CreatedDateTime = now;
        finalAssemblyScan.LastUpdatedDateTime = now;
        
        // These checks run after the timestamps are set, so the caller's object is already
        // modified when an exception is thrown and nothing is added.
        if (string.IsNullOrEmpty(finalAssemblyScan.DMC)) throw new Exception("DMC not set");
        if (string.IsNullOrEmpty(finalAssemblyScan.ProductionOrder)) throw new Exception("ProductionOrder not set");
        if (string.IsNullOrEmpty(finalAssemblyScan.IndexNumber)) throw new Exception("IndexNumber not set");

        db.Add(finalAssemblyScan);
    }

    public static FinalAssemblyScan Get(MesContextManager db, string dmc, string productionOrder, string indexNumber)
    {
        // All three parts must match exactly; if several rows match, the first one returned is
        // used, with no ordering given.
        return db.FinalAssemblyScans.Where(x => x.DMC == dmc && x.ProductionOrder == productionOrder && x.IndexNumber == indexNumber).FirstOrDefault();
    }
}
