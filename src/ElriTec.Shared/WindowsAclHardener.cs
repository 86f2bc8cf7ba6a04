/*
 * Tightens Windows file permissions on the gateway's folders and config file by running icacls and
 * takeown as child processes; on any other operating system, each public method returns without
 * acting. HardenGatewayPaths creates and locks down a fixed root under common application data,
 * the config file's folder, the config file if it exists, and the outbox and log folders when they
 * are given. A folder that already existed is locked again only when forceDirectoryAcl is true. A
 * failing tool surfaces as an InvalidOperationException.
 */
using System.Diagnostics;

namespace ElriTec.Shared;

public static class WindowsAclHardener
{
    public static void HardenGatewayPaths(string configPath, string outboxPath, string logPath, bool forceDirectoryAcl = true)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        HardenDirectoryOnCreationOrDemand(DefaultGatewayRoot(), forceDirectoryAcl);
        if (!string.IsNullOrWhiteSpace(configPath))
        {
            var configDirectory = Path.GetDirectoryName(Path.GetFullPath(configPath));
            if (!string.IsNullOrWhiteSpace(configDirectory))
            {
                HardenDirectoryOnCreationOrDemand(configDirectory, forceDirectoryAcl);
            }

            if (File.Exists(configPath))
            {
                HardenFile(configPath);
            }
        }

        HardenDirectoryIfConfigured(outboxPath, forceDirectoryAcl);
        HardenDirectoryIfConfigured(logPath, forceDirectoryAcl);
    }

    public static void HardenFile(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // Drops inherited entries and removes grants to the well-known Users, Authenticated Users
        // and Everyone SIDs. It then grants full control to LocalSystem and Administrators,
        // replacing their earlier entries; the '*' marks each value as a SID.
        RunIcacls(Path.GetFullPath(path), "/inheritance:r", "/remove:g", "*S-1-5-32-545", "*S-1-5-11", "*S-1-1-0", "/grant:r", "*S-1-5-18:F", "*S-1-5-32-544:F");
    }

    public static void RepairFileAccessForAdministrators(string path)
    {
        if (!OperatingSystem.IsWindows() || !File.Exists(path))
        {
            return;
        }

        var fullPath = Path.GetFullPath(path);
        // Giving ownership to Administrators first lets the following icacls call rewrite the
        // file's access list.
        RunProcess("takeown.exe", "/F", fullPath, "/A");
        HardenFile(fullPath);
    }

    public static void HardenDirectory(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // Creates the folder so that icacls has a target.
        Directory.CreateDirectory(path);
        // (OI)(CI) makes the grants inherit to files and subfolders created inside.
        RunIcacls(
            Path.GetFullPath(path),
            "/inheritance:r",
            "/remove:g",
            "*S-1-5-32-545",
            "*S-1-5-11",
            "*S-1-1-0",
            "/grant:r",
            "*S-1-5-18:(OI)(CI)F",
            "*S-1-5-32-544:(OI)(CI)F");
    }

    private static void HardenDirectoryIfConfigured(string path, bool forceDirectoryAcl)
    {
        if (!string.IsNullOrWhiteSpace(path))
        {
            HardenDirectoryOnCreationOrDemand(path, forceDirectoryAcl);
        }
    }

    private static void HardenDirectoryOnCreationOrDemand(string path, bool forceDirectoryAcl)
    {
        // Checked before creation, because afterwards the folder always exists.
        var existed = Directory.Exists(path);
        Directory.CreateDirectory(path);
        if (forceDirectoryAcl || !existed)
        {
            HardenDirectory(path);
        }
    }

    private static string DefaultGatewayRoot()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "ElriTec",
            "Gateway");
    }

    private static void RunIcacls(string path, params string[] arguments)
    {
        var args = new string[arguments.Length + 1];
        args[0] = path;
        Array.Copy(arguments, 0, args, 1, arguments.Length);
        RunProcess("icacls.exe", args);
    }

    private static void RunProcess(string fileName, params string[] arguments)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var argument in arguments)
        {
            // Each argument goes through ArgumentList, so paths with spaces need no quoting.
            startInfo.ArgumentList.Add(argument);
        }

        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Could not start icacls.exe.");
        var output = process.StandardOutput.ReadToEnd();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit(10_000);
        // A nonzero exit throws with the trimmed error text, or with the standard output when the
        // error text is blank.
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException(
                $"Could not run {fileName}: {(string.IsNullOrWhiteSpace(error) ? output : error).Trim()}");
        }
    }
}
