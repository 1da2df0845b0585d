/*
 * Converts the usage JSON from the account service into an AccountUsage, checking each value
 * rather than trusting it. Not available wins over everything else. Otherwise a partial or
 * truncated flag, a non-empty missing_sources, or any row with an unreadable counter makes the
 * result partial. Rows are read only when usage is available. Strings, dates and counters each
 * fall back to a default instead of throwing, so only an oversized row list throws.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using TellaDex.Contracts;

namespace TellaDex.Platform;

public static class AccountUsageParser {
    public static AccountUsage Parse(JsonObject source) {
        bool available = Flag(source, "available");
        bool partial = Flag(source, "partial") || Flag(source, "truncated")
            || source["missing_sources"] is JsonArray missing && missing.Count > 0;
        var rows = new List<AccountUsageRow>();
        if (available && source["protocols"] is JsonArray values) {
            // More than 200 entries fails the whole parse with FormatException, which
            // GetUsageAsync passes on to its caller.
            if (values.Count > 200) throw new FormatException("Too many aggregate usage rows.");
            // Entries that are not objects are skipped and do not mark the result partial.
            foreach (var item in values.OfType<JsonObject>()) {
                long? up = Counter(item["upload_bytes"]), down = Counter(item["download_bytes"]);
                if (up is null || down is null) partial = true;
                rows.Add(new AccountUsageRow {
                    ServerId = Text(item, "server_id"),
                    Protocol = Text(item, "protocol"),
                    Layer = Text(item, "layer"),
                    UploadedBytes = up,
                    DownloadedBytes = down
                });
            }
        }
        return new AccountUsage {
            State = !available ? "unavailable" : partial ? "partial" : "available",
            Rows = rows,
            UpdatedAt = Date(source["updated_at"]),
            From = Date(source["window_from"]),
            Until = Date(source["window_until"])
        };
    }

    private static bool Flag(JsonObject value, string key) =>
        value[key] is JsonValue item && item.TryGetValue<bool>(out var result) && result;

    /// <summary>
    /// A value that is missing, not a string, longer than 100 characters or holding any control
    /// character becomes "unknown".
    /// </summary>
    private static string Text(JsonObject value, string key) {
        if (value[key] is not JsonValue item || !item.TryGetValue<string>(out var result) ||
            result.Length > 100 || result.Any(char.IsControl)) return "unknown";
        return result;
    }

    private static DateTimeOffset? Date(JsonNode? value) {
        // Times without an offset are taken as UTC, and years before 2000 are treated as absent.
        if (value is not JsonValue item || !item.TryGetValue<string>(out var text) ||
            !DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal,
                out var date) || date.Year < 2000) return null;
        return date;
    }

    /// <summary>
    /// Accepts a JSON number or a digits-only string. NumberStyles.None rejects signs and spaces,
    /// so "-5" or " 12" gives null, and a negative number gives null too.
    /// </summary>
    private static long? Counter(JsonNode? value) {
        if (value is not JsonValue item) return null;
        if (item.TryGetValue<long>(out var number)) return number >= 0 ? number : null;
        return item.TryGetValue<string>(out var text) && long.TryParse(
            text, NumberStyles.None, CultureInfo.InvariantCulture, out number)
            && number >= 0 ? number : null;
    }
}
