/*
 * Turns an exception into a short message, preferring the inner exception's message when there is
 * one.
 */
using System;

public static class ExceptionExtensions
{
    public static string UserMessage(this Exception exception)
    {
        string s = exception?.InnerException?.Message ?? exception?.InnerException?.InnerException?.Message ?? exception.Message;
        if (!string.IsNullOrEmpty(s))
        {
            // Cuts at the last "<end>", else at the first line break, so "Denied<end>trace"
            // becomes "Denied".
            int pos = s.LastIndexOf("<end>");
            if (pos < 0) pos = s.IndexOf("\r\n");
            if (pos > 0)
                s = s.Substring(0, pos);
        }
        return s;
    }
}
