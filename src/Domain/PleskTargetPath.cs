#nullable enable
using System;
using System.Linq;

namespace Renrelia.Hostpanel.Plugins.Plesk.Domain;

/// <summary>Shared guards for a Plesk destination document root: a bounded, rooted,
/// backslash-free path without parent segments.</summary>
public static class PleskTargetPath
{
    /// <summary>Maximum accepted document-root path length.</summary>
    public const int MaxLength = 512;

    private const char Separator = '/';
    private const string ParentSegment = "..";

    /// <summary>True when the destination document root is safe to send.</summary>
    public static bool IsValid(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        // Checking the length first keeps path[0] in range, so empty, overlong or relative paths
        // are refused without throwing.
        if (path.Length > MaxLength || path.Length == 0 || path[0] != Separator)
        {
            return false;
        }

        // A second leading slash would make the root look like a network or protocol path.
        if (path.Length > 1 && path[1] == Separator) // protocol-style roots (//...)
        {
            return false;
        }

        // Whole segments are compared, so "/a/../b" is refused but a name like "a..b" passes.
        return !path.Contains('\\')
            && PleskInputRules.IsSendable(path)
            && !path.Split(Separator).Contains(ParentSegment);
    }
}
