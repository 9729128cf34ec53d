/*
 * Stages a pallet outfeed row with a database-generated key and a UTC creation time; the caller
 * saves it.
 */
using MES.Models.DAL;

namespace MES.DAL
{
  internal static class PalletOutFeedDalManager
  {
    public static void Create(MesContextManager db, PalletOutfeed pallet)
    {
      pallet.Id = 0;
      pallet.CreatedDateTime = DateTime.UtcNow;
      db.Add(pallet);
    }
  }
}
