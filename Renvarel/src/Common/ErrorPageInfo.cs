namespace Renvarel.Common
{
    /// <summary>
    /// Carries error details to the error page; Error is shown to the client, so it must stay plain
    /// ASCII text.
    /// </summary>
    public class ErrorPageInfo
    {
        public string ModuleName { get; set; } // имя процедуры, вызвавшей исключение
        public string SourceName { get; set; } // иденитифкатор объекта, который вызвал исключение (напр Request.RequestUri)
        public string Error { get; set; } // текст ошибки, которая выводится клиенту (поэтому должна быть без спец-символов! англ, цифры и - _ , . пробелы )
    }
}
