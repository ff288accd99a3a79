using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace Renvarel.Core;

/// <summary>
/// A message streamed to the browser as one server-sent event.
/// </summary>
public class WebMessageEvent
{
    public string Op { get; set; }
    public string RegNum { get; set; }
    public double? Percent { get; set; }

    public WebMessageEvent(string op, string regNum = null, double? percent = null)
    {
        Op = op;
        RegNum = regNum;
        Percent = percent;
    }

    /// <summary>
    /// Writes "data: json" and a blank line, then flushes, so the browser gets it at once.
    /// </summary>
    public async Task EventEmit(HttpResponse response, CancellationToken cancellationToken = default)
    {
        var data = Encoding.UTF8.GetBytes($"data: {JsonSerializer.Serialize(this, GetType())}\n\n");
        await response.Body.WriteAsync(data, cancellationToken);
        await response.Body.FlushAsync(cancellationToken);
    }
}

public class WebMessageError : WebMessageEvent
{
    public string Error { get; set; }

    public WebMessageError(string op, string error) : base(op)
    {
        Error = error;
    }
}

public class WebMessageInfo : WebMessageEvent
{
    public string Info { get; set; }

    public WebMessageInfo(string op, string info) : base(op)
    {
        Info = info;
    }
}

public class WebMessageEventArgs : EventArgs
{
    public HttpResponse Response { get; }
    public WebMessageEvent Event { get; }

    public WebMessageEventArgs(HttpResponse response, WebMessageEvent @event)
    {
        Response = response;
        Event = @event;
    }
}
