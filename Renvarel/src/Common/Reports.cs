/*
 * Builds Excel files from templates. BuildReport runs a SQL query through Dapper and writes the
 * rows into a copy of the template. It then updates titles and pivot ranges on the sheets before
 * the data sheet and records the run in REPORTS_LOG. BuildList writes the rows it is given into
 * the first sheet, with no logging. Both select the user's database and let FileUploader name the
 * destination. They save the package, copy it into the user's files directory and return its URL.
 */
using Renvarel.Context;
using Renvarel.Core;
using Dapper;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using OfficeOpenXml;
using OfficeOpenXml.Table.PivotTable;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Renvarel.Common
{
    public class Reports
    {
        protected readonly IWebHostEnvironment env;
        protected readonly IConfiguration configuration;
        protected readonly Application Application;
        protected readonly SharedDbContext db;

        public Reports(
            IWebHostEnvironment env,   
            IConfiguration configuration,
            Application Application,
            SharedDbContext db            
            )
        {
            this.env = env;
            this.configuration = configuration;
            this.Application = Application;
            this.db = db;
        }

        public async Task<string> BuildReport<FT, T>(FT filter, string templateName, string sql, string title = null, DateTime? date = null, int dataWorksheetIndex = 1) where FT : ReportFilter
        {
            date = date ?? DateTime.Now;

            // The database is selected before the log entry is built, so DBNAME records the
            // database chosen for this UID.
            db.SelectCurrentDatabase(null, filter.UID);
            // фиксация шаблона запроса, параметров, даты-времени запроса в таблицу REPORTS_LOG
            REPORTS_LOG log = new REPORTS_LOG
            {
                DBNAME = db.Database.GetDbConnection().Database,
                TEMPLATE_NAME = templateName,
                SQL_CMD = sql,
                SQL_PARAMS = JsonConvert.SerializeObject(filter),
                MOL_ID = filter.UID,
                PROCESS_START = DateTime.Now
            };
            db.ReportsLogs.Add(log);
            // Saved before the query runs, so a report that throws still leaves its start time,
            // SQL and parameters, with no PROCESS_END.
            db.SaveChanges();

            // создание локального квазитемпорального файла
            FileUploader uploader = new FileUploader(env, configuration);
            FileFromTemplateInfo file = uploader.CreateFromTemplate(filter.UID, templateName);

            FileInfo tmpFile = new FileInfo(file.DestFullFileName);
            using ExcelPackage pck = new ExcelPackage(tmpFile, file.TemplateFile);
            ExcelWorksheet wsData = pck.Workbook.Worksheets[dataWorksheetIndex];
            // The filter's properties become the SQL parameters, and the 600-second timeout allows
            // long queries. Rows are written from A2 with no header row, under the template's own
            // header in row 1.
            T[] rows = (await db.Database.GetDbConnection().QueryAsync<T>(sql, filter, commandTimeout: 600)).ToArray();
            wsData.Cells["A2"].LoadFromCollection(rows);

            if (title == null)
            {
                // формируем правильный title из имени папки
                if (filter.FOLDER_ID != null)
                {
                    ObjsFoldersBase folderBase = new ObjsFoldersBase(Application, db, "common");
                    // The default title is the folder path plus its id, such as "... (#15)". With
                    // no title and no FOLDER_ID, the title stays null.
                    title = folderBase.GetFolderPath((int)filter.FOLDER_ID) + $" (#{filter.FOLDER_ID})";
                }
            }

            // обновляем заголовки листов
            for (int i = 0; i < dataWorksheetIndex; i++)
            {
                ExcelWorksheet wsTitle = pck.Workbook.Worksheets[i];
                wsTitle.Cells["A2"].Value = title;
                wsTitle.Cells["A3"].Value = $"По состоянию на {date}";
                AdjustPivotSource(wsTitle.PivotTables[0], rows);
            }
            
            // фиксация завершения процесса выгрузки, запись в таблицу REPORTS_LOG
            if (log != null)
            {
                log.PROCESS_END = DateTime.Now;
                db.SaveChanges();
            }

            // Saved before MoveLocalFile copies the file, so the copy holds the filled data.
            pck.Save();
            uploader.MoveLocalFile(filter.UID, file);
            return file.DestDirUrl + "/" + file.DestFileName;
        }

        public string BuildList<T>(IEnumerable<T> rows, string templateName, int uid)
        {
            db.SelectCurrentDatabase(null, uid);

            // создание локального квазитемпорального файла
            FileUploader uploader = new FileUploader(env, configuration);
            FileFromTemplateInfo file = uploader.CreateFromTemplate(uid, templateName);

            using ExcelPackage pck = new ExcelPackage(new FileInfo(file.DestFullFileName), file.TemplateFile);
            pck.Workbook.Worksheets[0].Cells["A2"].LoadFromCollection(rows);
            pck.Save();
            uploader.MoveLocalFile(uid, file);

            return file.DestDirUrl + "/" + file.DestFileName;
        }
        public static void AdjustPivotSource<T>(ExcelPivotTable pivot, IEnumerable<T> rows = null)
        {
            // Height is the header row plus the data rows, with a minimum of 2 so an empty result
            // still gives a valid range. Width is the number of public properties of T. For
            // example, 10 rows of a 5-property type give A1:E11.
            int nRows = (rows == null || rows.Count() == 0) ? 2 : rows.Count() + 1;
            int nCols = typeof(T).GetProperties().Count();
            pivot.CacheDefinition.SourceRange.Address = pivot.WorkSheet.Cells[1, 1, nRows, nCols].Address;
        }
    }

    public class ReportFilter
    {
        public int UID { get; set; }
        public int? FOLDER_ID { get; set; }
    }
}
