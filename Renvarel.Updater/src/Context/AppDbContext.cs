/*
 * Stores SQL patch scripts as rows of a migrations table and runs them against whichever database
 * the shared connection currently points to. UploadMigration fills the table for several databases
 * and ClearMigration removes pending rows. GetMigrationsRows lists pending rows, and
 * ExecuteMigration runs one row through ExecuteCommandText and records the outcome on it. Every
 * method uses the one connection from Database.GetDbConnection, so callers open it and select the
 * database first; ChangeDatabase calls here leave it switched.
 */
using Dapper;
using NLog;
using System.Data.Common;
using Renvarel.Updater.Patch;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System;
using Renvarel.Context;
using System.Diagnostics;
using System.Linq.Expressions;
using Renvarel.Common;
using Renvarel.Core;

namespace Renvarel.Context
{
    /// <summary>
    /// Контекст базы данных
    /// </summary>
    public class AppDbContext : SharedDbContext
    {
        public class MigrationsFilter : DataSource
        {
            public string DbName { get; set; }
        }

        /// <summary>
        /// Pending rows are those with no ProcessDate, ordered by patch and then by insertion id so
        /// files run in upload order; Data and TotalItems come from two separate queries.
        /// </summary>
        public MigrationsFilter GetMigrationsRows(MigrationsFilter filter)
        {
            var rows = this.Migrations
                .Where(x => x.ProcessDate == null)
                .OrderBy(x => x.PatchName)
                .ThenBy(x => x.Id);


            filter.Data = rows.ToArray();
            filter.TotalItems = rows.Count();
            return filter;
        }

        /// <summary>
        /// For each database, adds every script file as a pending row and then prunes duplicates;
        /// it always returns true, and failures surface as exceptions.
        /// </summary>
        public bool UploadMigration(string[] dbNames, List<PatchSql> sqlScripts)
        {
            var conn = Database.GetDbConnection();

            foreach (var dbName in dbNames)
            {
                conn.ChangeDatabase(dbName);

                foreach (var script in sqlScripts)
                {
                    Console.WriteLine($"insert into migrations moduleName={script.SqlGroup}, itemsCount={script.Items.Count}");

                    // Dapper runs this statement once per item; the existence check makes
                    // re-uploading a patch a no-op for files already present, processed or not.
                    conn.Execute(@"
                    if not exists(select 1 from migrations where PatchName = @PatchName and ItemName = @ItemName)
                        insert into migrations(PatchName, ModuleName,ItemName, CommandText, AddDate)
                        values(@PatchName, @ModuleName, @ItemName, @CommandText, getdate())
                    ", script.Items.Select(x => new
                    {
                        PatchName = script.SqlGroup,
                        ModuleName = "-",
                        ItemName = x.FileName,
                        CommandText = x.Script
                    }));
                }
                // Keeps only the newest pending row per file name: if 'a.sql' is pending with id 5
                // and again with id 9, id 5 is deleted. Names starting with an underscore ('[_]'
                // escapes the LIKE wildcard) are exempt and stay pending in every patch.
                conn.Execute(@"
                delete x from migrations x
                    join (
                        select ItemName, MaxId = max(id)
                        from migrations
                        where itemName not like '[_]%'
                            and ProcessDate is null
                        group by ItemName
                    ) xx on xx.ItemName = x.ItemName
                where x.ProcessDate is null
                    and x.id != xx.MaxId
                ");
            }

            return true;
        }
        /// <summary>
        /// Removes only pending rows of the given versions, so rows already processed keep their
        /// history.
        /// </summary>
        public bool ClearMigration(string[] dbNames, PatchInfo[] patches)
        {
            var conn = Database.GetDbConnection();

            foreach (var dbName in dbNames)
            {
                conn.ChangeDatabase(dbName);
                foreach (var patch in patches)
                {
                    conn.Execute(
                        "delete from Migrations where PatchName = @PatchName and ProcessDate is null",
                        new { PatchName = patch.Version }
                    );
                }
            }
            return true;
        }

        /// <summary>
        /// Looks up the id in the database the connection is currently switched to; a missing id
        /// yields an unsaved Migration carrying only an error text.
        /// </summary>
        public Migration ExecuteMigration(int id)
        {
            var row = Migrations.FirstOrDefault(x => x.Id == id);
            if (row == null)
                return new Migration { Errors = "Patch not found" };

            var logger = NLog.LogManager.GetCurrentClassLogger();
            try
            {
                var sw = new Stopwatch();
                sw.Start();

                var res = ExecuteCommandText(row.CommandText);

                sw.Stop();

                // Batch errors come back in res rather than as exceptions, so a partly failed
                // script is still marked processed and saved, and is no longer listed as pending.
                row.Errors = res.Errors;
                row.Results = res.Results;
                row.TimeProcessed = (int)sw.ElapsedMilliseconds;
                row.ProcessDate = DateTime.Now;
                SaveChanges();
            }
            catch (Exception ex)
            {
                // An exception here, such as from SaveChanges, puts its message on the returned
                // row without saving it.
                logger.Error(ex);
                row.Errors = ex.Message;
            }

            return row;
        }

        public ExecuteCommandTextResults ExecuteCommandText(string scriptText)
        {
            var conn = Database.GetDbConnection();
            var ret = new ExecuteCommandTextResults();
            
            var logger = NLog.LogManager.GetCurrentClassLogger();

            // The added newline lets a GO on the last line match '\ngo\n', and dropping carriage
            // returns turns Windows line endings into plain newlines. Example: 'select
            // 1\r\ngo\r\nselect 2' becomes batches 'select 1' and 'select 2\n'.
            scriptText += "\n";
            var GO = "\nGO\n";
            scriptText = scriptText.Replace("\r", "");
            scriptText = scriptText.Replace("\ngo\n", GO, StringComparison.OrdinalIgnoreCase);

            var sqlItems = scriptText.Split(new[] { GO }, StringSplitOptions.RemoveEmptyEntries);

            // A first batch starting '-- dbcontext: A|B' limits the script to databases A and B:
            // the text after the 14-character prefix up to the newline is split on '|', and each
            // trimmed name is compared case-sensitively with the current database. With no match
            // nothing runs, and Results is 'skipped' while Errors stays null.
            if (sqlItems.Length > 0 && sqlItems[0].StartsWith("-- dbcontext:"))
            {
                var firstLine = sqlItems[0].Substring(14).Split("\n")[0];
                var markDb = firstLine.Split("|");
                var isApply = markDb.Any(x => string.Equals(x.Trim(), conn.Database));
                if (!isApply)
                {
                    sqlItems = new string[0];
                    ret.Results = "skipped";
                }
            }

            // A failing batch appends its message to Errors with no separator and the next batch
            // still runs; Errors stays null when all succeed, which callers test.
            foreach (var sql in sqlItems)
            {
                try
                {
                    if (!string.IsNullOrEmpty(sql.Trim()))
                        conn.Execute(sql);
                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                    ret.Errors += ex.Message;
                }
            }

            return ret;
        }

        public class UploadPatchesParams
        {
            public string[] DbNames { get; set; }
            public PatchInfo[] Patches { get; set; }
        }

        public AppDbContext(Application application, DbContextOptions options)
            : base(application, options)
        {
        }
    }

    public class ExecuteCommandTextResults
    {
        public string Errors;
        public string Results;
    }
}
