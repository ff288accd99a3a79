using System.Diagnostics;
using Microsoft.AspNetCore.Http;

namespace Renvarel.Core;

/// <summary>
/// One command of a DockerServer command list: a program and its arguments.
/// </summary>
public class ConsoleBatchCommand
{
    public string Cmd { get; set; }
    public string CmdArgs { get; set; }
}

public class ConsoleOutputEventArgs : EventArgs
{
    public string Message { get; set; }
}

/// <summary>
/// Runs commands one after another, without a shell, and reports each line they write.
/// </summary>
public class ConsoleBatchExecutor
{
    public event EventHandler<ConsoleOutputEventArgs> ConsoleOutput;

    public void Run(HttpResponse response, string step, List<ConsoleBatchCommand> commands)
    {
        foreach (var command in commands ?? new List<ConsoleBatchCommand>())
        {
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo(command.Cmd, command.CmdArgs ?? "")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                }
            };
            process.OutputDataReceived += (o, e) => Output(e.Data);
            process.ErrorDataReceived += (o, e) => Output(e.Data);
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            process.WaitForExit();
        }
    }

    private void Output(string line)
    {
        if (line == null)
            return;
        // stdout and stderr arrive on different threads; listeners get one line at a time.
        lock (this)
        {
            ConsoleOutput?.Invoke(this, new ConsoleOutputEventArgs { Message = line });
        }
    }
}
