/*
 * Creates and looks up stems for the current machine. Create checks the three required text fields
 * before staging a stem. CreateFakeData stages sequential test stems directly. GetByDMC returns at
 * most one stem, because DMC is unique per machine.
 */
using MES.Models.DAL;

namespace MES.DAL
{
  public static class StemDalManager
  {
    /// <summary>
    /// This goes straight to Add, not through Create's checks, and sets only IndexNumber and DMC.
    /// For example, a start of 5 and a count of 2 stages DMC-5 and DMC-6.
    /// </summary>
    public static void CreateFakeData(MesContextManager db, int startIndexNumber, int count)
    {
      for (int i = 0; i < count; i++)
      {
        var stem = new Stem()
        {
          IndexNumber = (startIndexNumber + i).ToString(),
          DMC = $"DMC-{startIndexNumber + i}"
        };

        db.Add(stem);
      }
    }



    public static void Create(MesContextManager db, Stem stem)
    {
      stem.Id = 0;
      stem.CreatedDateTime = DateTime.UtcNow;

      // When any check throws, nothing has been added to the context yet.
      if (string.IsNullOrEmpty(stem.DMC))
        throw new Exception("DMC not set");

      if (string.IsNullOrEmpty(stem.ProductionOrder))
        throw new Exception("ProductionOrder not set");

      if (string.IsNullOrEmpty(stem.IndexNumber))
        throw new Exception("IndexNumber not set");

      db.Add(stem);
    }

    public static Stem GetByDMC(MesContextManager db, string dmc)
    {
      // The result is null when the DMC is unknown for this machine.
      var stem = db.Stems.Where(x => x.DMC == dmc).FirstOrDefault();

      return stem;
    }

  }
}
