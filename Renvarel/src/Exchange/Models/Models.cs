/*
 * Plain data shapes for exchange settings with no behaviour of their own. There is a filter by
 * object type and database, and a nested view listing, per object type, its export and import
 * kinds with the databases each applies to. There are also flat rows that pair one kind with one
 * object type and database.
 */
using System;
using System.Collections.Generic;

namespace Renvarel.Exchange.Models
{
    public class ExchangeFilterData
    {
        public string ObjType { get; set; }
        public string DatabaseName { get; set; }
    }

    public class ExchangeObjType
    {
        public string ObjType { get; set; }
        public List<ExportTypeInfo> ExportTypes { get; set; }
        public List<ImportTypeInfo> ImportTypes { get; set; }
    }

    public class ExportTypeInfo
    {
        public string ExportType { get; set; }
        public string ExportName { get; set; }
        public List<DatabaseInfo> Databases { get; set; }
    }

    public class ImportTypeInfo
    {
        public string ImportType { get; set; }
        public string ImportName { get; set; }
        public List<DatabaseInfo> Databases { get; set; }
    }

    public class DatabaseInfo
    {
        public string DatabaseName { get; set; }
    }

    /// <summary>
    /// Flat counterpart of ExportTypeInfo: one row per object type, database and export kind,
    /// numbered by Index.
    /// </summary>
    public class ExchangeExportType
    {
        public int Index { get; set; }
        public string ObjType { get; set; }
        public string DatabaseName { get; set; }
        public string ExportType { get; set; }
        public string ExportName { get; set; }
    }

    /// <summary>
    /// Import counterpart of ExchangeExportType, with the same fields.
    /// </summary>
    public class ExchangeImportType
    {
        public int Index { get; set; }
        public string ObjType { get; set; }
        public string DatabaseName { get; set; }
        public string ImportType { get; set; }
        public string ImportName { get; set; }
    }

}
