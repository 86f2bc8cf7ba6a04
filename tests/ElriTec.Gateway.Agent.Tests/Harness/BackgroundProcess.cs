/*
 * Starts child processes whose stdout and stderr go into one locked buffer. WaitForOutputAsync
 * polls that buffer through Repo.EventuallyAsync until a marker appears or the process ends, and
 * Dispose kills the whole process tree. Repo holds the shared helpers: the solution root, unique
 * temp folders, loopback ports chosen by the OS, and 100 ms polling loops that fail the test at a
 * deadline.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ElriTec.Gateway.Agent.Tests.Harness;

/// <summary>A child process whose output is kept for assertions and which is killed on dispose.</summary>
public sealed class BackgroundProcess : IDisposable
{
    private readonly Process _process;
    /// <summary>
    /// Holds stdout and stderr lines in the order they arrive; every access locks it, because the
    /// output events run on other threads while tests read Output.
    /// </summary>
    private readonly StringBuilder _output = new();

    private BackgroundProcess(ProcessStartInfo startInfo)
    {
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        startInfo.UseShellExecute = false;
        _process = new Process { StartInfo = startInfo };
        _process.OutputDataReceived += (_, line) => Append(line.Data);
        _process.ErrorDataReceived += (_, line) => Append(line.Data);
        _process.Start();
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public string Output
    {
        get { lock (_output) return _output.ToString(); }
    }

    public bool HasExited => _process.HasExited;

    public int ExitCode => _process.ExitCode;

    public static BackgroundProcess Start(string fileName, IEnumerable<string> arguments, string? workingDirectory = null, IDictionary<string, string>? environment = null)
    {
        var startInfo = new ProcessStartInfo(fileName, arguments) { WorkingDirectory = workingDirectory ?? Repo.Root };
        // Each entry is written over the environment inherited from the test process, so a given
        // name replaces the inherited value.
        foreach (var (name, value) in environment ?? new Dictionary<string, string>())
        {
            startInfo.Environment[name] = value;
        }

        return new BackgroundProcess(startInfo);
    }

    /// <summary>Fails at once when the process exits without having written the text.</summary>
    public async Task WaitForOutputAsync(string text, int seconds = 30)
    {
        // The failure text is built only on timeout, so it shows the output collected up to that
        // moment.
        await Repo.EventuallyAsync(() => Output.Contains(text, StringComparison.Ordinal) || HasExited, seconds, () => $"expected output '{text}' in:\n{Output}");
        if (HasExited)
        {
            // Drains the redirected output before it is searched again.
            _process.WaitForExit();
        }

        Assert.True(Output.Contains(text, StringComparison.Ordinal), $"process exited without output '{text}':\n{Output}");
    }

    public async Task<int> WaitForExitAsync(int seconds = 60)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        await _process.WaitForExitAsync(timeout.Token);
        // The parameterless wait also returns only after the redirected streams have ended, so
        // Output holds every line when the exit code is read.
        _process.WaitForExit();
        return _process.ExitCode;
    }

    public void Dispose()
    {
        // Any InvalidOperationException from the exit check or the kill is ignored, so the Process
        // object is still disposed.
        try
        {
            if (!_process.HasExited)
            {
                _process.Kill(entireProcessTree: true);
                _process.WaitForExit(10_000);
            }
        }
        catch (InvalidOperationException)
        {
        }

        _process.Dispose();
    }

    private void Append(string? line)
    {
        if (line is not null)
        {
            lock (_output) _output.AppendLine(line);
        }
    }
}

public static class Repo
{
    public static string Root { get; } = FindRoot();

    public static string TempDirectory()
    {
        // The first 12 of the GUID's 32 hex digits name the folder, under elritec-tests in the
        // system temp folder.
        var path = Path.Combine(Path.GetTempPath(), "elritec-tests", Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(path);
        return path;
    }

    public static int FreePort()
    {
        // Port 0 makes the OS pick an unused loopback port, which is read back and released for
        // the caller to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static async Task EventuallyAsync(Func<bool> condition, int seconds = 20, Func<string>? because = null)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        // The condition is checked before the deadline, so a condition met late still passes; with
        // the default 20 s and 100 ms pauses there are at most about 200 checks.
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                Assert.Fail(because?.Invoke() ?? $"condition not met within {seconds} s");
            }

            await Task.Delay(100);
        }
    }

    public static async Task<T> EventuallyAsync<T>(Func<Task<T?>> probe, int seconds = 20, string? because = null) where T : class
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            if (await probe() is { } value)
            {
                return value;
            }

            if (DateTime.UtcNow > deadline)
            {
                Assert.Fail(because ?? $"nothing arrived within {seconds} s");
            }

            await Task.Delay(100);
        }
    }

    private static string FindRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test binaries until a folder holds ElriTec.Gateway.sln; past the file
        // system root the directory becomes null and the lookup throws.
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "ElriTec.Gateway.sln")))
        {
            directory = directory.Parent;
        }

        return directory?.FullName ?? throw new InvalidOperationException("Repository root not found above " + AppContext.BaseDirectory);
    }
}
