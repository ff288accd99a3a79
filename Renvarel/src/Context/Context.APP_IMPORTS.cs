/*
 * Maps Excel import requests to APP_IMPORTS in the same shape as exports. AppImportView holds the
 * plain columns, and AppImport adds the MOL navigation, which Entity Framework loads through the
 * MOL_ID foreign key.
 */
using Renvarel.Core;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvarel.Context;

/// <summary>
/// Таблица загрузки файлов Excel
/// </summary>
public class AppImportView
{
    [Key]
    public int IMPORT_ID { get; set; }
    public Guid GROUP_ID { get; set; }
    public string DBNAME { get; set; }
    public int FOLDER_ID { get; set; }
    public string OBJ_TYPE { get; set; }
    public string IMPORT_TYPE { get; set; }
    public string RESULTS { get; set; }
    public string ERRORS { get; set; }
    public DateTime ADD_DATE { get; set; }
    public int MOL_ID { get; set; }
}

[Table("APP_IMPORTS")]
public class AppImport : AppImportView
{
    [ForeignKey("MOL_ID")]
    public MOL MOL { get; set; }
}
