using System;
using System.Linq;
using System.Reflection;

namespace PriteVik.Shared;

public static class ReleaseSecurityPolicy
{
    public const string AssemblyMetadataKey = "PriteVikSecureReleaseFloorVersion";

    public static string? MinimumSecureVersion =>
        typeof(ReleaseSecurityPolicy).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == AssemblyMetadataKey)?.Value;

    public static bool IsVersionAtOrAboveSecureFloor(string signedVersion)
        => IsVersionAtOrAbove(signedVersion, MinimumSecureVersion);

    public static bool IsVersionAtOrAbove(string signedVersion, string? secureFloor)
        => TryNormalizeVersion(signedVersion, out var current)
           && TryNormalizeVersion(secureFloor, out var floor)
           && current.CompareTo(floor) >= 0;

    /// <summary>
    /// Accepts numeric release versions with an optional leading v/V and two to four
    /// dot-separated components. Segments cannot be empty or signed.
    /// </summary>
    public static bool TryNormalizeVersion(string? value, out Version version)
    {
        version = new Version(0, 0, 0, 0);
        if (string.IsNullOrWhiteSpace(value)) return false;
        var normalized = value.Trim();
        if (normalized.Length > 0 && normalized[0] is 'v' or 'V')
            normalized = normalized[1..];
        var segments = normalized.Split('.');
        if (segments.Length is < 2 or > 4) return false;
        int[] parts = new int[4];
        for (int i = 0; i < segments.Length; i++)
        {
            if (segments[i].Length == 0 ||
                segments[i].Any(character => character is < '0' or > '9') ||
                !int.TryParse(segments[i], out parts[i]))
                return false;
        }
        version = new Version(parts[0], parts[1], parts[2], parts[3]);
        return true;
    }
}
