/*
 * Maps seven kinds of machine records to SQL Server through Entity Framework Core. OnConfiguring
 * builds the connection string from the global SQL Server settings when they exist.
 * OnModelCreating sets column lengths, required columns and indexes for each entity. Most indexes
 * lead with MachineId, matching the per-machine filter that MesContextManager applies to every
 * query. After that, every non-ownership cascading foreign key is switched to Restrict.
 */
using Microsoft.EntityFrameworkCore;
using MES.Models;
using MES.Models.DAL;
using Opc.UaFx;
using OpcUA.Common;
using System;
using System.Linq;

namespace MES.DAL
{
  /// <summary>
  /// Callers are meant to reach this context through MesContextManager rather than creating it
  /// directly.
  /// </summary>
  public class MesContext : DbContext
  {
    /// <summary>
    /// MesContextManager is the intended place to construct this and suppresses the obsolete
    /// warning there.
    /// </summary>
    [Obsolete("Need to use MesContextManager")]
    public MesContext()
    {
    }

    /// <summary>
    /// 1024 * 1024 * 100 = 104,857,600, used as the maximum length of every JSON payload column.
    /// </summary>
    const int JSON_PAYLOAD_SIZE = 1024 * 1024 * 100;

    /// <summary>
    /// Querying these sets directly returns rows for all machines. The matching MesContextManager
    /// properties add the MachineId filter, and its Add methods stamp MachineId on new rows.
    /// </summary>
    [Obsolete("Need to use method to get MachineId")]
    public DbSet<FinalAssemblyScan> FinalAssemblyScans { get; set; }

    [Obsolete("Need to use method to get MachineId")]
    public DbSet<Order> Orders { get; set; }

    [Obsolete("Need to use method to get MachineId")]
    public DbSet<PalletInfeed> PalletInFeeds { get; set; }

    [Obsolete("Need to use method to get MachineId")]
    public DbSet<PalletOutfeed> PalletOutFeeds { get; set; }

    [Obsolete("Need to use method to get MachineId")]
    public DbSet<Recipe> Recipes { get; set; }

    [Obsolete("Need to use method to get MachineId")]
    public DbSet<ProcessData> ProcessDatas { get; set; }

    [Obsolete("Need to use method to get MachineId")]
    public DbSet<Stem> Stems { get; set; }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
      // This is null when either the global config or its SqlServer section is missing.
      var sqlServerConfig = MESConfig.Global?.SqlServer;

      // With no settings, the SQL Server provider is selected without a connection string.
      if (sqlServerConfig == null)
        optionsBuilder.UseSqlServer();
      else
      {
        // SqlServer is a nullable value, so Value unwraps it after the null check above.
        var config = sqlServerConfig.Value;

        // The port follows the host after a comma. For example, Host "db" with Port 1433 gives
        // "Server=db,1433"; with no port it gives "Server=db".
        var portInfo = config.Port != null ? $",{config.Port}" : "";

        optionsBuilder
            .UseSqlServer($"Server={config.Host}{portInfo};Database={config.Database};User Id={config.Username};Password={config.Password};TrustServerCertificate=True");

        base.OnConfiguring(optionsBuilder);
      }
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
      // Both indexes here are non-unique, so the same DMC may be scanned more than once for one
      // production order.
      modelBuilder.Entity<FinalAssemblyScan>(entity =>
      {
        entity.HasKey(x => x.Id);
        entity.Property(x => x.DMC).HasMaxLength(50).IsRequired();
        entity.Property(x => x.ProductionOrder).HasMaxLength(50).IsRequired();
        entity.Property(x => x.IndexNumber).HasMaxLength(50).IsRequired();

        entity.HasIndex(x => new { x.MachineId, x.DMC, x.ProductionOrder })
                  .HasDatabaseName("UX_FinalAssemblyScan_DMC_ProductionOrder")
                  .IsUnique(false);

        entity.HasIndex(x => new { x.ProductionOrder })
              .HasDatabaseName("UX_FinalAssemblyScan_ProductionOrder")
              .IsUnique(false);

      });

      modelBuilder.Entity<Order>(entity =>
      {
        entity.HasKey(x => x.Id);
        entity.Property(x => x.DataJson).HasMaxLength(JSON_PAYLOAD_SIZE).IsRequired();
        entity.Property(x => x.FinishedDataJson).HasMaxLength(JSON_PAYLOAD_SIZE);
        entity.Property(x => x.OrderNumber).HasMaxLength(50).IsRequired();

        // Order numbers are unique per machine only. For example, two machines may each hold
        // "O-1", but one machine cannot hold it twice.
        entity.HasIndex(x => new { x.MachineId, x.OrderNumber })
                .HasDatabaseName("UX_Order_OrderNumber")
                .IsUnique(true);

        // This index serves the lookup for the oldest unfinished order: filter by machine and
        // Finished, then order by Id.
        entity.HasIndex(x => new { x.MachineId, x.Finished, x.Id })
          .HasDatabaseName("UX_Order_Finished_Id");
      });

      modelBuilder.Entity<PalletInfeed>(entity =>
      {
        entity.HasKey(x => x.Id);
        entity.Property(x => x.PalletID).HasMaxLength(50).IsRequired();
        // PalletInfeed rows are not unique. The index only speeds up lookups by pallet and time
        // within a machine.
        entity.HasIndex(x => new { x.MachineId, x.PalletID, x.CreatedDateTime })
                .HasDatabaseName("IX_PalletInfeed_PalletID_CreatedDateTime");
      });

      modelBuilder.Entity<PalletOutfeed>(entity =>
      {
        entity.HasKey(x => x.Id);
        entity.Property(x => x.OrderNumber).HasMaxLength(50).IsRequired();
        entity.Property(x => x.VariantName).HasMaxLength(250).IsRequired();
        // PalletID is indexed here, but its length is not configured for this entity, unlike in
        // PalletInfeed.
        entity.HasIndex(x => new { x.MachineId, x.PalletID, x.CreatedDateTime })
                .HasDatabaseName("IX_PalletOutfeed_PalletID_CreatedDateTime");
      });

      modelBuilder.Entity<Recipe>(entity =>
      {
        entity.HasKey(x => x.Id);
        entity.Property(x => x.IndexName).HasMaxLength(50).IsRequired();
        entity.Property(x => x.DataJson).HasMaxLength(JSON_PAYLOAD_SIZE).IsRequired();

        // Each recipe update adds a new row with the next Version, and this unique index rejects
        // two rows with the same name and version for one machine.
        entity.HasIndex(x => new { x.MachineId, x.IndexName, x.Version })
                        .HasDatabaseName("UX_Recipe_IndexName_Version")
                        .IsUnique(true);
      });

      modelBuilder.Entity<ProcessData>(entity =>
      {
        entity.HasKey(x => x.Id);
        entity.Property(x => x.DataJson).HasMaxLength(JSON_PAYLOAD_SIZE).IsRequired();
        entity.Property(x => x.StemRfId).HasMaxLength(50).IsRequired();

        // More than one process-data row can share a stem RFID, so lookups by it return the first
        // match.
        entity.HasIndex(x => new { x.MachineId, x.StemRfId })
          .HasDatabaseName("UX_StemRfId")
          .IsUnique(false);
      });

      modelBuilder.Entity<Stem>(entity =>
      {
        entity.HasKey(x => x.Id);
        entity.Property(x => x.DMC).HasMaxLength(50).IsRequired();
        entity.Property(x => x.ProductionOrder).HasMaxLength(50).IsRequired();
        entity.Property(x => x.IndexNumber).HasMaxLength(50).IsRequired();

        // A DMC can exist only once per machine, so saving a second stem with the same DMC fails.
        entity.HasIndex(x => new { x.MachineId, x.DMC })
          .HasDatabaseName("UX_Stem_DMC")
          .IsUnique(true);
      });

      // HUGE hack (breaks correctness but works for performances)
      DisableCascadeDelete(modelBuilder);
      // The base call runs after the custom configuration.
      base.OnModelCreating(modelBuilder);
    }

    /// <summary>
    /// This must run after every entity is configured so it sees all foreign keys, including ones
    /// added by convention. Ownership links are skipped. Switching from Cascade to Restrict means
    /// deleting a principal that still has dependents fails, instead of removing the dependents.
    /// </summary>
    private void DisableCascadeDelete(ModelBuilder modelBuilder)
    {
      var cascadeFKs = modelBuilder.Model.GetEntityTypes()
                  .SelectMany(t => t.GetForeignKeys())
                  .Where(fk => !fk.IsOwnership && fk.DeleteBehavior == DeleteBehavior.Cascade);

      foreach (var fk in cascadeFKs)
        fk.DeleteBehavior = DeleteBehavior.Restrict;
    }
  }
}
