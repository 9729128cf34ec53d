/*
 * Wraps one MesContext and scopes it to a single machine, using the id returned by the machine
 * config's GetWorkForId. Each query property adds a MachineId filter on that id. Each Add overload
 * stamps the same id on the new entity before staging it. Nothing is written until SaveChanges is
 * called. The manager owns the context and releases it in Dispose.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using MES.Models;
using MES.Models.DAL;
using Opc.UaFx;
using System;
using System.Linq;

namespace MES.DAL
{
  public class MesContextManager : IDisposable
  {
    /// <summary>
    /// Supplies the machine id that every query and every add is scoped to.
    /// </summary>
    readonly MachineContext _machineContext;
    private readonly MesContext _db;

    public MesContextManager(MachineContext machineContext)
    {
      _machineContext = machineContext;

#pragma warning disable CS0612 // Type or member is obsolete
      // Program.SQL_LITE_TEST swaps in the SQLite-backed context.
      _db = Program.SQL_LITE_TEST ? new SqlLiteMesContext() : new MesContext();
#pragma warning restore CS0612 // Type or member is obsolete
    }

    /// <summary>
    /// The properties return unexecuted queries, so callers can add further Where or OrderBy
    /// clauses and they still run inside the machine filter.
    /// </summary>
    public IQueryable<FinalAssemblyScan> FinalAssemblyScans => _db.FinalAssemblyScans.Where(x => x.MachineId == _machineContext.Config.GetWorkForId());
    public IQueryable<Order> Orders => _db.Orders.Where(x => x.MachineId == _machineContext.Config.GetWorkForId());
    public IQueryable<PalletInfeed> PalletInFeeds => _db.PalletInFeeds.Where(x => x.MachineId == _machineContext.Config.GetWorkForId());
    public IQueryable<PalletOutfeed> PalletOutFeeds => _db.PalletOutFeeds.Where(x => x.MachineId == _machineContext.Config.GetWorkForId());
    public IQueryable<Recipe> Recipes => _db.Recipes.Where(x => x.MachineId == _machineContext.Config.GetWorkForId());
    public IQueryable<ProcessData> ProcessDatas => _db.ProcessDatas.Where(x => x.MachineId == _machineContext.Config.GetWorkForId());
    public IQueryable<Stem> Stems => _db.Stems.Where(x => x.MachineId == _machineContext.Config.GetWorkForId());

    /// <summary>
    /// Any MachineId already set on the model is overwritten, so an entity cannot be added for
    /// another machine through this manager.
    /// </summary>
    public void Add(FinalAssemblyScan model) => AddMachineEntity(_db.FinalAssemblyScans, model);
    public void Add(Order model) => AddMachineEntity(_db.Orders, model);
    public void Add(PalletInfeed model) => AddMachineEntity(_db.PalletInFeeds, model);
    public void Add(PalletOutfeed model) => AddMachineEntity(_db.PalletOutFeeds, model);
    public void Add(Recipe model) => AddMachineEntity(_db.Recipes, model);
    public void Add(ProcessData model) => AddMachineEntity(_db.ProcessDatas, model);
    public void Add(Stem model) => AddMachineEntity(_db.Stems, model);

    /// <summary>
    /// This commits every entity staged by the Add overloads and returns the number of rows
    /// affected.
    /// </summary>
    public int SaveChanges()
    {
      return _db.SaveChanges();
    }

    /// <summary>
    /// Applies pending schema migrations to the database of the context selected in the
    /// constructor.
    /// </summary>
    public void Migrate()
    {
      _db.Database.Migrate();
    }

    void AddMachineEntity<TEntity>(DbSet<TEntity> dbSet, TEntity model)
      where TEntity : class, IMachineSpecificEntity
    {
      // The id is stamped before dbSet.Add, so the tracked entity already carries it when
      // SaveChanges runs.
      model.MachineId = _machineContext.Config.GetWorkForId();
      dbSet.Add(model);
    }

    /// <summary>
    /// Disposing the manager disposes its context, and neither can be used afterwards.
    /// </summary>
    public void Dispose()
    {
      _db.Dispose();
    }
  }
}
