/*
 * Maps export requests to APP_EXPORTS. AppExportView carries the shared columns, such as the date
 * range, folder, object type, file name and URL, results and errors. AppExport adds the DATA
 * payload and the MOL navigation that Entity Framework joins through MOL_ID.
 */
using Renvarel.Core;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvarel.Context;

/// <summary>
/// Таблица запросов на выгрузку
/// </summary>
public class AppExportView
{
    [Key]
    public int EXPORT_ID { get; set; }
    public Guid GROUP_ID { get; set; }
    public string DBNAME { get; set; }
    public DateTime? D_FROM { get; set; }
    public DateTime? D_TO { get; set; }
    public int FOLDER_ID { get; set; }
    public string OBJ_TYPE { get; set; }
    public string EXPORT_TYPE { get; set; }
    public string FILE_NAME { get; set; }
    public string FILE_URL { get; set; }
    public string RESULTS { get; set; }
    public string ERRORS { get; set; }
    public DateTime ADD_DATE { get; set; }
    public int MOL_ID { get; set; }
}

/// <summary>
/// The table attribute sits only on the derived class, so the base type describes the same columns
/// without DATA or the MOL navigation.
/// </summary>
[Table("APP_EXPORTS")]
public class AppExport : AppExportView
{
    public string DATA { get; set; }

    [ForeignKey("MOL_ID")]
    public MOL MOL { get; set; }
}
