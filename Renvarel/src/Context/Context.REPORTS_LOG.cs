using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvarel.Context;

/// <summary>
/// Таблица REPORTS_LOG - перечень генераций листингов
/// </summary>
[Table("REPORTS_LOG")]
public class REPORTS_LOG
{
    /// <summary>
    /// Идентификатор
    /// </summary>
    [Key]
    public int ID { get; set; }

    /// <summary>
    /// Имя базы данных
    /// </summary>
    public string DBNAME { get; set; }

    /// <summary>
    /// Имя шаблона
    /// </summary>
    public string TEMPLATE_NAME { get; set; }

    /// <summary>
    ///  SQL-запрос, генерирующий данные для файла листинга
    /// </summary>
    public string SQL_CMD { get; set; }

    /// <summary>
    /// Параметры для запроса данных
    /// </summary>
    public string SQL_PARAMS { get; set; }

    /// <summary>
    /// ID пользователя
    /// </summary>
    public int MOL_ID { get; set; }

    /// <summary>
    /// Время  старта формирования файла
    /// </summary>
    public DateTime? PROCESS_START { get; set; }

    /// <summary>
    /// Время и дата завершения формирования файла
    /// </summary>
    public DateTime? PROCESS_END { get; set; }
}
