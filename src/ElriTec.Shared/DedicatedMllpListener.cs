/*
 * Immutable record tying a named listener to a hospital, a port and its allowed message types.
 */
using System.Collections.Generic;

namespace ElriTec.Shared;

public sealed record DedicatedMllpListener(
    string Name,
    string HospitalId,
    int Port,
    IReadOnlyCollection<string> AllowedMessageTypes);
