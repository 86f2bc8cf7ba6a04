/*
 * Checks a set of dedicated MLLP listener settings and returns the first problem as a message, or
 * null when every listener passes (and also for an empty set). Listeners are checked in order.
 * Each must name a hospital, and that hospital must be authorized. Each must allow exactly one
 * message type, use a port no earlier listener took, and form a hospital/type pair no earlier
 * listener used. Ports and pairs build up across the loop, so a duplicate is reported on the
 * second listener that repeats it.
 */
namespace ElriTec.Shared;

public static class DedicatedMllpListenerPolicy
{
    public static string? Validate(
        IEnumerable<DedicatedMllpListener> listeners,
        string? registeredHospitalId,
        IReadOnlySet<string>? authorizedHospitalIds = null)
    {
        var allListeners = listeners.ToList();
        var ports = new HashSet<int>();
        // Keys have the form "hospital|type" and are compared ignoring case, so "H1|A01" and
        // "h1|a01" count as the same pair.
        var hospitalMessageTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var listener in allListeners)
        {
            if (string.IsNullOrWhiteSpace(listener.HospitalId))
            {
                return $"MLLP listener '{listener.Name}' requires a hospital/facility ID.";
            }

            // A non-empty authorized set takes precedence, and the registered hospital is then
            // ignored. With a null or empty set the listener must match the registered hospital,
            // and if that is blank too, any hospital passes.
            if (authorizedHospitalIds is { Count: > 0 })
            {
                if (!authorizedHospitalIds.Contains(listener.HospitalId.Trim()))
                {
                    return $"MLLP listener '{listener.Name}' references unauthorized hospital/facility '{listener.HospitalId}'.";
                }
            }
            else if (!string.IsNullOrWhiteSpace(registeredHospitalId)
                && !string.Equals(listener.HospitalId.Trim(), registeredHospitalId.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return $"MLLP listener '{listener.Name}' belongs to hospital '{listener.HospitalId}', but this gateway is registered to hospital '{registeredHospitalId}'. Use a separate gateway installation for another hospital.";
            }

            // Blank entries are dropped and repeats are merged ignoring case, so ["A01", " a01 ",
            // ""] counts as one type and passes, while a null or empty list gives zero types and
            // fails.
            var allowedTypes = (listener.AllowedMessageTypes ?? [])
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (allowedTypes.Length != 1)
            {
                return $"MLLP listener '{listener.Name}' must allow exactly one MSH-9 message type. Create a separate listener and port for every additional message type.";
            }

            // The port is checked before the hospital/type pair, so a listener that repeats both
            // reports the port error.
            if (!ports.Add(listener.Port))
            {
                return $"MLLP port '{listener.Port}' is assigned more than once. Every hospital/message-type listener requires its own port.";
            }

            var key = $"{listener.HospitalId.Trim()}|{allowedTypes[0]}";
            if (!hospitalMessageTypes.Add(key))
            {
                return $"Hospital '{listener.HospitalId}' already has an MLLP listener for message type '{allowedTypes[0]}'.";
            }
        }

        return null;
    }
}
