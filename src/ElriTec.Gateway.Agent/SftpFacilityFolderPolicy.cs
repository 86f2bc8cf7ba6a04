/*
 * Checks enabled SFTP listener mappings so that no two lifecycle folders resolve to the same path
 * on the same host and port, whether they belong to one mapping or to different ones. Each
 * listener's four folders must be absolute. Each folder is normalized and then claimed in a shared
 * map. The first bad path or conflict yields an error message; otherwise the result is null.
 */
namespace ElriTec.Gateway.Agent;

/// <summary>Enforces one independent home folder per hospital across every lifecycle path.</summary>
public static class SftpFacilityFolderPolicy
{
    /// <summary>Validate absolute, canonical paths and reject any cross-facility folder reuse.</summary>
    public static string? Validate(IEnumerable<SftpBulkFileListenerOptions> listeners)
    {
        // Keys compare case-insensitively, so '/In' and '/in' on one host count as the same
        // folder, and so do host names that differ only in case.
        var owners = new Dictionary<string, (string Name, string HospitalId, string Lifecycle)>(StringComparer.OrdinalIgnoreCase);
        foreach (var listener in listeners.Where(candidate => candidate.Enabled))
        {
            foreach (var (lifecycle, rawPath) in LifecyclePaths(listener))
            {
                // SFTP paths are Unix-shaped: reject Windows roots and compare in forward-slash form.
                if (!IsAbsoluteSafePath(rawPath)) return $"SFTP mapping '{listener.Name}' has an invalid {lifecycle} path '{rawPath}'. Use an absolute path without '.' or '..' segments.";
                // Example: host ' sftp ', port 22 and path '/a//b/' give the key 'sftp:22:/a/b'.
                var identity = $"{listener.Host.Trim()}:{listener.Port}:{Normalize(rawPath)}";
                if (owners.TryGetValue(identity, out var owner))
                    return $"SFTP path '{rawPath}' on {listener.Host}:{listener.Port} is shared by '{owner.Name}' ({owner.HospitalId}, {owner.Lifecycle}) and '{listener.Name}' ({listener.HospitalId}, {lifecycle}). Each hospital mapping requires isolated inbound, processing, archive, and error folders.";
                // A listener's own four folders also claim keys, so a listener whose archive path
                // equals its inbound path fails as well.
                owners[identity] = (listener.Name, listener.HospitalId, lifecycle);
            }
        }
        return null;
    }

    private static IEnumerable<(string Lifecycle, string Path)> LifecyclePaths(SftpBulkFileListenerOptions listener)
    {
        yield return ("inbound", listener.InboundPath);
        yield return ("processing", listener.ProcessingPath);
        yield return ("archive", listener.ArchivePath);
        yield return ("error", listener.ErrorPath);
    }

    /// <summary>
    /// Requires a leading '/' and no '.' or '..' segment; empty segments from repeated slashes are
    /// allowed and later collapsed.
    /// </summary>
    private static bool IsAbsoluteSafePath(string path) => !string.IsNullOrWhiteSpace(path)
        && path.StartsWith('/') && !path.Split('/', StringSplitOptions.RemoveEmptyEntries).Any(segment => segment is "." or "..");

    private static string Normalize(string path) => "/" + string.Join('/', path.Split('/', StringSplitOptions.RemoveEmptyEntries));
}
