using System.Collections.Generic;

namespace BlenderMcp.Server.Bridge;

/// <summary>Command arguments — a string-keyed map of JSON-shaped values.</summary>
public sealed class Args : Dictionary<string, object?>
{
    /// <summary>Read that returns null for a missing key (the dictionary's own indexer throws).</summary>
    public new object? this[string key]
    {
        // Hides rather than overrides: through a Dictionary reference, a missing key still throws.
        get => TryGetValue(key, out var v) ? v : null;
        // Assigning null removes the key instead of storing null.
        set { if (value is null) Remove(key); else base[key] = value; }
    }
}
