/*
 * Runs example.dll under dotnet as a separate process, with standard input and output redirected.
 * Send writes one command line. Each output line is appended to a buffer under a lock, because
 * output events arrive on another thread while Output reads the text. Dispose kills the process if
 * it is still running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

/// <summary>
/// The start program in a process of its own, fed commands on standard input.
/// </summary>
public sealed class Peer : IDisposable
{
    private readonly Process process;
    private readonly StringBuilder output = new StringBuilder();

    public Peer()
    {
        ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "example.dll") + "\"")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false
        };
        process = Process.Start(start);
        process.OutputDataReceived += (sender, line) =>
        {
            // This lock is shared with the Output getter. A null Data at the end of the stream
            // adds an empty line.
            lock (output)
                output.AppendLine(line.Data);
        };
        process.BeginOutputReadLine();
    }

    public string Output
    {
        get
        {
            lock (output)
                return output.ToString();
        }
    }

    public void Send(string command) => process.StandardInput.WriteLine(command);

    public void Dispose()
    {
        if (!process.HasExited)
            process.Kill();

        process.Dispose();
    }
}
