/*
 * Creates the whole SQLite schema in an empty database. Up makes seven tables, each keyed on an
 * autoincrement integer Id and carrying an integer MachineId, then adds nine indexes; all but one
 * are led by MachineId, so one machine's rows are found without scanning the others. No table has
 * a foreign key, so neither the creation order nor the drop order matters, and Down removes the
 * seven tables again. The SQLite provider stores DateTime as TEXT and bool as INTEGER, and SQLite
 * does not enforce the maxLength values on TEXT columns.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace MES.DAL.Migrations.SqlLite
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only this table has a LastUpdatedDateTime beside CreatedDateTime; its other columns
            // match those of Stems.
            migrationBuilder.CreateTable(
                name: "FinalAssemblyScans",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    MachineId = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedDateTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastUpdatedDateTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DMC = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    IndexNumber = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    ProductionOrder = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    // Sqlite:Autoincrement makes this key INTEGER PRIMARY KEY AUTOINCREMENT.
                    // SQLite then hands out ids above the largest it has ever used and never
                    // reuses the id of a deleted row; all seven tables key this way.
                    table.PrimaryKey("PK_FinalAssemblyScans", x => x.Id);
                });

            // The two JSON texts have a maxLength of 104857600, which is 100 × 1024 × 1024
            // characters. Finished is stored as INTEGER 0 or 1. FinishedDateTime is the only
            // nullable column of the schema, while FinishedDataJson needs a value even while
            // Finished is 0.
            migrationBuilder.CreateTable(
                name: "Orders",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    MachineId = table.Column<int>(type: "INTEGER", nullable: false),
                    OrderNumber = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    CreatedDateTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DataJson = table.Column<string>(type: "TEXT", maxLength: 104857600, nullable: false),
                    Finished = table.Column<bool>(type: "INTEGER", nullable: false),
                    FinishedDateTime = table.Column<DateTime>(type: "TEXT", nullable: true),
                    FinishedDataJson = table.Column<string>(type: "TEXT", maxLength: 104857600, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Orders", x => x.Id);
                });

            // No index on this table is unique, so one PalletID may appear in any number of rows
            // for one machine; CreatedDateTime and Id tell those rows apart.
            migrationBuilder.CreateTable(
                name: "PalletInFeeds",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    MachineId = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedDateTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                    PalletID = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    AmountOfUnloadedParts = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PalletInFeeds", x => x.Id);
                });

            // PalletID is the only string column created without a maxLength; on SQLite this
            // changes nothing, since TEXT has no length limit either way.
            migrationBuilder.CreateTable(
                name: "PalletOutFeeds",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    MachineId = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedDateTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                    PalletID = table.Column<string>(type: "TEXT", nullable: false),
                    QuantityWeldedValves = table.Column<int>(type: "INTEGER", nullable: false),
                    VariantName = table.Column<string>(type: "TEXT", maxLength: 250, nullable: false),
                    OrderNumber = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PalletOutFeeds", x => x.Id);
                });

            // Each row holds one JSON text, capped in the model at the same 104857600 as the
            // Orders JSON columns.
            migrationBuilder.CreateTable(
                name: "ProcessDatas",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    MachineId = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedDateTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                    StemRfId = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    DataJson = table.Column<string>(type: "TEXT", maxLength: 104857600, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProcessDatas", x => x.Id);
                });

            // Nothing here increments Version; the unique index below only makes each MachineId,
            // IndexName and Version combination occur once.
            migrationBuilder.CreateTable(
                name: "Recipes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    MachineId = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedDateTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                    IndexName = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    DataJson = table.Column<string>(type: "TEXT", maxLength: 104857600, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Recipes", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Stems",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    MachineId = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedDateTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DMC = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    IndexNumber = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    ProductionOrder = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Stems", x => x.Id);
                });

            // Despite the UX_ prefix this index is not unique, so one machine may store the same
            // DMC with the same ProductionOrder more than once; the index only speeds lookups that
            // fix MachineId and then DMC.
            migrationBuilder.CreateIndex(
                name: "UX_FinalAssemblyScan_DMC_ProductionOrder",
                table: "FinalAssemblyScans",
                columns: new[] { "MachineId", "DMC", "ProductionOrder" });

            // This is the only index without MachineId in front. A search by ProductionOrder alone
            // uses it across all machines; the index above cannot serve that search, because there
            // ProductionOrder is the last column.
            migrationBuilder.CreateIndex(
                name: "UX_FinalAssemblyScan_ProductionOrder",
                table: "FinalAssemblyScans",
                column: "ProductionOrder");

            // A query for machine 3 with Finished = 0 finds its rows together in this index and
            // already in Id order, so no sort is needed; the index is not unique despite its
            // prefix.
            migrationBuilder.CreateIndex(
                name: "UX_Order_Finished_Id",
                table: "Orders",
                columns: new[] { "MachineId", "Finished", "Id" });

            // Order numbers are unique per machine: A100 may exist once on machine 1 and once on
            // machine 2, but a second A100 on machine 1 makes the insert fail.
            migrationBuilder.CreateIndex(
                name: "UX_Order_OrderNumber",
                table: "Orders",
                columns: new[] { "MachineId", "OrderNumber" },
                unique: true);

            // Keeps one pallet's entries on one machine in time order, so the latest entry is the
            // last index row for that MachineId and PalletID.
            migrationBuilder.CreateIndex(
                name: "IX_PalletInfeed_PalletID_CreatedDateTime",
                table: "PalletInFeeds",
                columns: new[] { "MachineId", "PalletID", "CreatedDateTime" });

            migrationBuilder.CreateIndex(
                name: "IX_PalletOutfeed_PalletID_CreatedDateTime",
                table: "PalletOutFeeds",
                columns: new[] { "MachineId", "PalletID", "CreatedDateTime" });

            // Not unique, so several rows may share one StemRfId on the same machine.
            migrationBuilder.CreateIndex(
                name: "UX_StemRfId",
                table: "ProcessDatas",
                columns: new[] { "MachineId", "StemRfId" });

            // Recipe X on machine 1 may hold versions 1 and 2 side by side, but storing version 2
            // of X on machine 1 a second time fails.
            migrationBuilder.CreateIndex(
                name: "UX_Recipe_IndexName_Version",
                table: "Recipes",
                columns: new[] { "MachineId", "IndexName", "Version" },
                unique: true);

            // A DMC can be stored as a stem only once per machine; the same DMC on another machine
            // is allowed.
            migrationBuilder.CreateIndex(
                name: "UX_Stem_DMC",
                table: "Stems",
                columns: new[] { "MachineId", "DMC" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table also drops its indexes, so Down needs no DropIndex call.
            migrationBuilder.DropTable(
                name: "FinalAssemblyScans");

            migrationBuilder.DropTable(
                name: "Orders");

            migrationBuilder.DropTable(
                name: "PalletInFeeds");

            migrationBuilder.DropTable(
                name: "PalletOutFeeds");

            migrationBuilder.DropTable(
                name: "ProcessDatas");

            migrationBuilder.DropTable(
                name: "Recipes");

            migrationBuilder.DropTable(
                name: "Stems");
        }
    }
}
