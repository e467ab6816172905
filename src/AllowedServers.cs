namespace UOPatcher;

/// <summary>
/// Server hosts the player-facing launcher is allowed to connect to.
/// </summary>
internal static class AllowedServers
{
    /// <summary>Production NorvaVan game server.</summary>
    private const string Production = "play.shard.example";

    /// <summary>Local dev / self-test.</summary>
    private const string LocalDev = "127.0.0.1";

    /// <summary>True when <paramref name="serverIp"/> is production or local dev only.</summary>
    public static bool IsAllowed(string serverIp)
    {
        // Exact, case-sensitive match against the two constants only; null, different casing or
        // surrounding whitespace is rejected.
        return serverIp is Production or LocalDev;
    }

    /// <summary>Canonical production host.</summary>
    public static string Default => Production;
}
