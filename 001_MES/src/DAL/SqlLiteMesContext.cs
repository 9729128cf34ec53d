/*
 * A MesContext for SQLite whose OnConfiguring always opens one fixed file path; the parameterless
 * constructor is marked obsolete in favour of MesContextManager.
 */
using System;
using Microsoft.EntityFrameworkCore;
using MES.DAL;
using MES.Models;

namespace MES.DAL;

public class SqlLiteMesContext : MesContext
{
    [Obsolete("Need to use MesContextManager")]
    public SqlLiteMesContext()
    {
    }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        optionsBuilder.UseSqlite("Data Source=" + "c:\\MES\\db.sqlite");
    }
}
