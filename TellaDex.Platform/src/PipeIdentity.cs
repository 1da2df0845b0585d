/*
 * Derives per-user names for the current Windows user: a pipe name built from the first 20 hex
 * characters of a SHA-256 of the user's SID, and a data root. Both switch prefixes when Lab is
 * set.
 */
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace TellaDex.Platform;

public static class PipeIdentity
{
    public static bool LocalLanPreview => Lab;

    public static bool Lab { get; set; }
    public static string DataRoot => Lab ? "TellaDex-LanLab" : "TellaDex";

    public static string Name
    {
        get
        {
            var sddl = WindowsIdentity.GetCurrent().User!.Value;
            var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sddl)))[..20];
            return (Lab ? "TellaDex.LanLab.v1." : "TellaDex.Host.v1.") + digest;
        }
    }
}
