/*
 * Exposes HTTP actions over the migrations table in AppDbContext: listing databases and pending
 * rows, uploading patch scripts from the Patches folder, clearing pending rows, running one row,
 * and installing a database while streaming progress as server-sent events. Each action that
 * touches a database opens the context's connection first, because the context methods run on
 * whatever database that connection points to. Failures in the plain actions are logged and
 * returned as 400 with the exception message.
 */
using Renvarel.Context;
using Renvarel.Core;
using Renvarel.Updater.Patch;
using Renvarel.Common;
using Dapper;
using NLog;
using System;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Renvarel.SyncDb
{
    public class SyncDbController : AppApiController
    {

        #region Db
        private AppDbContext db;
        #endregion

        #region Logger
        private readonly NLog.Logger logger;
        #endregion

        #region Constructors

        /// <summary>
        /// Контроллер.
        /// </summary>
        /// <param name="db"></param>
        public SyncDbController(AppDbContext db)
        {
            this.db = db;
            logger = NLog.LogManager.GetCurrentClassLogger();
        }
        #endregion

        [HttpGet]
        [Route("databases")]
        public IActionResult GetDatabases()
        {
            return Ok(db.AppDatabases.ToArray());
        }

        /// <summary>
        /// Выбор списка записей.
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        [HttpGet]
        public IActionResult Get([FromQuery] AppDbContext.MigrationsFilter filter)
        {
            // The database named in the filter is selected before listing, so the rows come from
            // that database's migrations table.
            try
            {
                db.Database.OpenConnection();
                db.Database.GetDbConnection()
                    .ChangeDatabase(filter.DbName);

                return Ok(db.GetMigrationsRows(filter));
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return BadRequest(ex.Message);
            }
        }

        public class InstallParams
        {
            public string DbName { get; set; }
        }

        [HttpPost]
        [Route("install")]
        public async Task<IActionResult> Install(InstallParams args)
        {
            // Headers are set before any event is written, because the body is streamed through
            // EventEmit; the returned action result is always empty.
            var response = this.Response;
            response.Headers.Append(Microsoft.Net.Http.Headers.HeaderNames.ContentType, "text/event-stream");
            response.Headers.Append(Microsoft.Net.Http.Headers.HeaderNames.CacheControl, "no-cache");
            response.Headers.Append(Microsoft.Net.Http.Headers.HeaderNames.Connection, "keep-alive");
            IActionResult result = null;
            try
            {
                try
                {
                    // The shared database is installed from the '_shared' folder first; if it
                    // throws, the requested database is not installed and the message goes out as
                    // an error event.
                    await ExecuteInstallScripts("RENVAREL_SHARED", "_shared", response);
                    await ExecuteInstallScripts(args.DbName, "_install", response);
                    result = new EmptyResult();
                }
                catch (Exception ex)
                {
                    logger.Error(ex);

                    await (new WebMessageError("install scripts", ex.Message))
                        .EventEmit(response);

                    result = new EmptyResult();
                }
            }
            finally
            {
                // The END event is written whether the install succeeded or failed, so the stream
                // always ends with it.
                await (new WebMessageEvent("END"))
                    .EventEmit(response);
            }

            return result;
        }

        /// <summary>
        /// Выгрузка патчей в таблицу Migrations.
        /// </summary>
        [HttpPost]
        [Route("upload")]
        public IActionResult UploadPatches(AppDbContext.UploadPatchesParams args)
        {
            try
            {
                db.Database.OpenConnection();

                var sqlScripts = new List<PatchSql>();
                // Versions containing 'archive' or '_install' are skipped without error; any other
                // version must resolve inside the Patches folder before its scripts are read.
                foreach (var patch in args.Patches)
                {
                    if (patch.Version.Contains("archive", StringComparison.CurrentCultureIgnoreCase)
                        || patch.Version.Contains("_install", StringComparison.CurrentCultureIgnoreCase)
                        )
                    {
                        continue;
                    }
                    if (!IsInsidePatchFolder(patch.Version))
                    {
                        throw new ArgumentException($"Invalid patch version {patch.Version}");
                    }
                    Console.WriteLine("Load patch scripts fot " + patch.Version);
                    sqlScripts.AddRange(PatchService.GetPatchSqlScripts(patch.Version));
                }

                // A rejected version aborts the request before any row is inserted, because
                // UploadMigration runs only after all versions have loaded.
                return Ok(db.UploadMigration(args.DbNames, sqlScripts));
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return BadRequest(ex.Message);
            }

        }

        /// <summary>
        /// Очистка Migrations.
        /// </summary>
        [HttpPost]
        [Route("clear")]
        public IActionResult ClearPatches(AppDbContext.UploadPatchesParams args)
        {
            try
            {
                // The connection is opened here because ClearMigration switches databases on it.
                db.Database.OpenConnection();

                return Ok(db.ClearMigration(args.DbNames, args.Patches));
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Выполнение патча.
        /// </summary>
        [HttpPost]
        [Route("execute")]
        public IActionResult ExecutePatchItem(Migration row)
        {
            try
            {
                // Only DbName and Id of the posted row are used; the stored row is reloaded and
                // run.
                db.Database.OpenConnection();

                db.Database.GetDbConnection()
                    .ChangeDatabase(row.DbName);

                return Ok(db.ExecuteMigration(row.Id));
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return BadRequest(ex.Message);
            }

        }

        /// <summary>
        /// Runs the script files of one Patches folder against dbName and streams a progress event
        /// per step. preinstall.sql runs first, postinstall.sql runs last, and file names starting
        /// with an underscore are skipped. Any script error throws and ends the install at that
        /// file. A script whose dbcontext marker excludes this database counts as success.
        /// </summary>
        private async Task<bool> ExecuteInstallScripts(string dbName, string folderName, HttpResponse response)
        {
            // Прогресс перезапуска установки
            await (new WebMessageEvent($"Installing database {dbName} ..."))
                .EventEmit(response);

            var sqlScripts = new List<PatchSql>();

            // Допатчи
            await new WebMessageEvent($"Loading install scripts ...")
                .EventEmit(response);
            sqlScripts.AddRange(PatchService.GetPatchSqlScripts(folderName));

            // The count reported covers the first script group only.
            await (new WebMessageEvent(
                op: "Loading install scripts",
                regNum: $"{sqlScripts.FirstOrDefault()?.Items?.Count} SQL-script files loaded."
            )).EventEmit(response);

            // Предустановочный скрипт
            if (ExecutePrePost(dbName, sqlScripts, "preinstall.sql"))
            {
                // Reaching here means preinstall.sql, if present, ran without errors, and
                // ExecutePrePost removed it from its group, so the loop below does not run it
                // again.
                db.Database.OpenConnection();
                var conn = db.Database.GetDbConnection();

                // Перекинуть в базу
                conn.ChangeDatabase(dbName);

                foreach (var script in sqlScripts)
                {
                    foreach (var patchFile in script.Items)
                    {
                        // postinstall.sql is skipped here but not removed, so the later
                        // ExecutePrePost call still finds it.
                        if (patchFile.FileName.StartsWith("_") || patchFile.FileName.StartsWith("postinstall.sql"))
                        {
                            await (new WebMessageEvent($"Skipped {patchFile.FileName}"))
                                .EventEmit(response);
                            continue;
                        }
                        var sw = new Stopwatch();
                        sw.Start();

                        // Example: 'Patches/_install/01_tables.sql' is shown as 'Run
                        // 01_tables.sql'.
                        var step = $"Run {patchFile.FileNameFull}"
                            .Replace($"Patches/{folderName}/", "");
                        await (new WebMessageEvent($"{step} ..."))
                            .EventEmit(response);

                        var res = db.ExecuteCommandText(patchFile.Script);
                        // A non-null Errors from any batch stops the install, and Install reports
                        // it as an error event.
                        if (res.Errors != null)
                            throw new Exception(res.Errors);

                        sw.Stop();
                        await (new WebMessageEvent(
                            op: step,
                            regNum: $"({sw.ElapsedMilliseconds} ms)"
                        )).EventEmit(response);
                    }

                }
                // Послеустановочный скрипт
                ExecutePrePost(dbName, sqlScripts, "postinstall.sql");

                await new WebMessageEvent(
                    op: $"Database {dbName} has been installed successfully.",
                    percent: 100
                ).EventEmit(response);
            }

            return true;
        }


        /// <summary>
        /// Resolves the version against the Patches folder under the current directory and accepts
        /// it only if it lands strictly inside. Example: with root '/app/Patches',
        /// '../PatchesOld/1' resolves to '/app/PatchesOld/1', which fails because of the appended
        /// separator. An empty version resolves to the root itself and is rejected as well.
        /// </summary>
        private static bool IsInsidePatchFolder(string version)
        {
            var root = Path.GetFullPath("Patches");
            var full = Path.GetFullPath(Path.Combine(root, version));
            return full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal);
        }

        /// <summary>
        /// Runs the named file from whichever group contains it, then removes it from that group so
        /// the main loop cannot repeat it. A missing file counts as success. Non-empty errors
        /// throw, so false is returned only when Errors is an empty string.
        /// </summary>
        private bool ExecutePrePost(string dbName, List<PatchSql> sqlScripts, string scriptFileName)
        {
            var scriptGroup = sqlScripts.FirstOrDefault(x => x.Items.Any(y => y.FileName == scriptFileName));
            var patchFile = scriptGroup?.Items.FirstOrDefault(x => x.FileName == scriptFileName);

            if (patchFile != null)
            {
                db.Database.OpenConnection();
                var conn = db.Database.GetDbConnection();

                // Перекинуть в базу
                conn.ChangeDatabase(dbName);

                var res = db.ExecuteCommandText(patchFile.Script);
                scriptGroup.Items.Remove(patchFile);
                if (!string.IsNullOrEmpty(res.Errors))
                    throw new Exception(res.Errors);
                return res.Errors == null;
            }
            return true;
        }
    }
}
