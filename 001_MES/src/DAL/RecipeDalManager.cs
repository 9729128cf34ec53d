/*
 * Keeps recipes as versioned rows per index name. Create starts a recipe at version 1. Update
 * never edits a row. It copies the latest version, gives the copy the new data and the next
 * version, and stages it. GetLatest picks the highest version. All writes are left for the caller
 * to save.
 */
using MES.Models.DAL;

namespace MES.DAL
{
  internal static class RecipeDalManager
  {
    public static void Create(MesContextManager db, Recipe recipe)
    {
      var now = DateTime.UtcNow;

      recipe.Id = 0;
      recipe.CreatedDateTime = now;
      recipe.Version = 1;

      db.Add(recipe);
    }

    public static Recipe Update(MesContextManager db, string indexName, string data)
    {
      var now = DateTime.UtcNow;

      var oldRecipe = GetLatest(db, indexName);

      // Update cannot create the first version of a recipe; an unknown name returns null and
      // stages nothing.
      if (oldRecipe == null)
        return null;

      var recipe = oldRecipe.Clone();

      recipe.Id = 0;
      recipe.CreatedDateTime = now;
      // For example, if the latest version is 3, the new row gets version 4 and the version 3 row
      // stays unchanged.
      recipe.Version = oldRecipe.Version + 1;
      recipe.DataJson = data;

      db.Add(recipe);

      return recipe;
    }

    public static Recipe GetLatest(MesContextManager db, string indexName)
    {
      return db.Recipes
        .Where(x => x.IndexName == indexName)
        .OrderByDescending(x => x.Version)
        .FirstOrDefault();
    }
  }
}
