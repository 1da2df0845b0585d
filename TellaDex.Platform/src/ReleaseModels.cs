using System.Text.Json;
using System.Text.RegularExpressions;

namespace TellaDex.Platform;

/// <summary>Release version of the client.</summary>
/// <remarks>
/// Accepts an optional v prefix, numeric cores up to 65535, and SemVer prerelease identifiers
/// whose numeric parts carry no leading zeros.
/// </remarks>
public sealed record ReleaseVersion : IComparable<ReleaseVersion>
{
    /// <summary>
    /// Build metadata after + is matched but not captured, so it never affects ordering, equality
    /// or ToString. The \A and \z anchors also refuse a trailing newline.
    /// </summary>
    private static readonly Regex Pattern = new(
        @"\A(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)(?:-([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?(?:\+[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?\z",
        RegexOptions.CultureInvariant);

    public int Major { get; }

    public int Minor { get; }

    public int Patch { get; }

    public string Preview { get; }

    public string Number => $"{Major}.{Minor}.{Patch}";

    public override string ToString() => Number + (Preview.Length == 0 ? "" : "-" + Preview);

    private ReleaseVersion(int major, int minor, int patch, string? preview)
    {
        Major = major;
        Minor = minor;
        Patch = patch;
        Preview = preview ?? "";
    }

    /// <summary>Parses a version tag, returning null when it is refused.</summary>
    public static ReleaseVersion? Parse(string? value)
    {
        // Tags longer than 120 characters are refused before the regex runs.
        if (value is null || value.Length > 120) return null;
        // Only one lowercase v is stripped, so "V1.2.3" and "vv1.2.3" are refused.
        var match = Pattern.Match(value.StartsWith('v') ? value[1..] : value);
        // A digit run too long for int fails TryParse and is refused, like any core above 65535.
        if (!match.Success
            || !int.TryParse(match.Groups[1].Value, out var major) || major > ushort.MaxValue
            || !int.TryParse(match.Groups[2].Value, out var minor) || minor > ushort.MaxValue
            || !int.TryParse(match.Groups[3].Value, out var patch) || patch > ushort.MaxValue)
            return null;
        var preview = match.Groups[4].Value;
        // An empty preview splits to one empty part, which passes. "01" is refused, but "0" and
        // "0a" pass.
        if (preview.Split('.').Any(part =>
                part.Length > 1
                && part.All(char.IsAsciiDigit)
                && part[0] == '0'))
            return null;
        return new ReleaseVersion(major, minor, patch, preview);
    }

    public int CompareTo(ReleaseVersion? other)
    {
        // A null sorts below every version.
        if (other is null) return 1;
        foreach (var pair in new[] { (Major, other.Major), (Minor, other.Minor), (Patch, other.Patch) })
        {
            var result = pair.Item1.CompareTo(pair.Item2);
            if (result != 0) return result;
        }
        if (Preview == other.Preview) return 0;
        // A release ranks above its own prereleases, so 1.0.0 > 1.0.0-rc.1.
        if (Preview.Length == 0) return 1;
        if (other.Preview.Length == 0) return -1;
        var left = Preview.Split('.');
        var right = other.Preview.Split('.');
        for (var index = 0; index < Math.Min(left.Length, right.Length); index++)
        {
            var leftNumber = left[index].All(char.IsAsciiDigit);
            var rightNumber = right[index].All(char.IsAsciiDigit);
            // Numeric parts have no leading zeros, so comparing length first gives numeric order
            // ("9" < "10"). Numeric parts rank below alphanumeric ones.
            var result = leftNumber && rightNumber
                ? left[index].Length.CompareTo(right[index].Length)
                : leftNumber != rightNumber
                    ? leftNumber ? -1 : 1
                    : 0;
            if (result == 0) result = string.CompareOrdinal(left[index], right[index]);
            if (result != 0) return result;
        }
        // When one preview is a prefix of the other, the longer one ranks higher, so alpha <
        // alpha.1.
        return left.Length.CompareTo(right.Length);
    }
}

/// <summary>A release asset with its size and SHA256 digest.</summary>
public sealed record ReleaseAsset(string Name, Uri Url, long Bytes, string Sha256);

/// <summary>A remote release with its notes and downloadable assets.</summary>
public sealed record ClientRelease(
    ReleaseVersion Version,
    bool Preview,
    string Notes,
    ReleaseAsset Installer,
    ReleaseAsset Portable,
    ReleaseAsset Checksums)
{
    /// <summary>The public download page of the product.</summary>
    public Uri Page => new("https://downloads.example/downloads.html");

    /// <summary>Selects the asset required by the installed package kind.</summary>
    public ReleaseAsset Asset(UpdatePackageKind kind) => kind == UpdatePackageKind.Installer ? Installer : Portable;
}

/// <summary>How the client is installed: by the setup program, or as a portable folder. Stored as a number in install-plan.json.</summary>
public enum UpdatePackageKind { Installer, Portable }

/// <summary>Compatible update, if any, and the highest published version seen during discovery.</summary>
public sealed record UpdateDiscovery(ClientRelease? Update, ReleaseVersion? LatestPublished);

/// <summary>A downloaded update package for one release.</summary>
public sealed record DownloadedUpdate(
    ClientRelease Release,
    UpdatePackageKind Kind,
    string Directory,
    string PackagePath);

/// <summary>Refusals during the update process.</summary>
public sealed class UpdateException(string message) : IOException(message);
