/*
 * Checks a JSON release feed for a newer client version and downloads its Windows setup or
 * portable package. CheckAsync fetches the feed under a 25-second deadline and hands the bytes to
 * ParseFeed. ParseFeed picks the highest acceptable release and turns three named assets into
 * ReleaseAsset records; their URLs must equal a path derived from Feed. DownloadAsync first
 * fetches and verifies the checksum list, then streams the package into a job folder while hashing
 * it. GetAssetAsync follows redirects by hand and re-checks every hop with IsDownloadUrl.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TellaDex.Platform;

public sealed class ReleaseUpdates : IDisposable
{
    /// <summary>
    /// The setting TELLADEX_UPDATE_FEED (or a caller) points the feed elsewhere, e.g. at a local
    /// stand-in. Downloads must then come from the same scheme, host, port and folder.
    /// </summary>
    public static Uri Feed { get; set; } = new(Environment.GetEnvironmentVariable("TELLADEX_UPDATE_FEED") ?? "https://telladex.example/downloads/windows/update.json");
    /// <summary>
    /// Resolving "./" against Feed drops the file name, so a feed at folder/update.json yields
    /// folder/ as the download root that every asset URL must start with.
    /// </summary>
    private static Uri Downloads => new(Feed, "./");
    /// <summary>
    /// 512 MiB, the size ceiling for the setup and portable assets.
    /// </summary>
    internal const long MaximumPackageBytes = 512L * 1024 * 1024;
    private readonly HttpClient _http;

    public ReleaseUpdates()
        : this(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        })
    {
    }

    public ReleaseUpdates(HttpMessageHandler handler)
    {
        // No client-wide timeout: each operation links its own deadline instead, 25 seconds for a
        // check and 20 minutes for a download.
        _http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        // ToString(3) keeps major.minor.build, so the header carries three version fields.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("TellaDex-Update/" + typeof(ReleaseUpdates).Assembly.GetName().Version!.ToString(3));
    }

    public async Task<UpdateDiscovery> CheckAsync(ReleaseVersion current, bool includePreview, CancellationToken ct = default)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(25));
        using var request = new HttpRequestMessage(HttpMethod.Get, Feed);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
        if (response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.TooManyRequests)
            throw new UpdateException("更新服务暂时限制了请求，请稍后再试。");
        if (response.StatusCode != HttpStatusCode.OK)
            throw new UpdateException("暂时无法检查更新，请确认网络后重试。");
        // The feed body is capped at 2 MiB before it is parsed.
        return ParseFeed(await ReadBoundedAsync(response.Content, 2 * 1024 * 1024, deadline.Token).ConfigureAwait(false), current, includePreview);
    }

    public static UpdateDiscovery ParseFeed(byte[] json, ReleaseVersion current, bool includePreview)
    {
        try
        {
            // A root that is not an array is turned into JsonException so that it is reported like
            // any other malformed feed.
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 24 });
            if (document.RootElement.ValueKind != JsonValueKind.Array)
                throw new JsonException();
            JsonElement? selected = null;
            ReleaseVersion? latest = null;
            foreach (var candidate in document.RootElement.EnumerateArray())
            {
                if (candidate.GetProperty("draft").GetBoolean())
                    continue;
                var tag = candidate.GetProperty("tag_name").GetString();
                var version = ReleaseVersion.Parse(tag);
                // The tag must be exactly "v" followed by the parsed version's string form, so a
                // tag that does not round-trip is skipped, not just one that fails to parse.
                if (version is null || tag != $"v{version}")
                    continue;
                // A release counts as a preview if its prerelease flag is set or its version
                // carries a preview part; either way it is skipped unless includePreview is set.
                if ((candidate.GetProperty("prerelease").GetBoolean() || version.Preview.Length != 0) && !includePreview)
                    continue;
                // Only a strictly greater version replaces the current pick, so among equal
                // versions the first listed one wins.
                if (latest is null || version.CompareTo(latest) > 0)
                {
                    latest = version;
                    selected = candidate;
                }
            }
            // latest is non-null whenever selected is. The result carries latest even when nothing
            // newer is offered, and latest is null when no entry qualified.
            if (selected is null || latest!.CompareTo(current) <= 0)
                return new(null, latest);

            var release = selected.Value;
            var assets = release.GetProperty("assets").EnumerateArray().ToArray();
            ReleaseAsset Asset(string name, long maximum)
            {
                // Exactly one asset must carry the name; a missing or duplicated name stops the
                // update.
                var matches = assets.Where(a => a.GetProperty("name").GetString() == name).ToArray();
                if (matches.Length != 1)
                    throw new UpdateException("新版发布附件尚不完整，请稍后再检查。");
                var asset = matches[0];
                var bytes = asset.GetProperty("size").GetInt64();
                var digest = asset.GetProperty("digest").GetString();
                // For version 1.2.3 this is the download root plus "1.2.3/" plus the asset name,
                // and browser_download_url must match it character for character.
                var expectedUrl = $"{Downloads}{latest}/{name}";
                if (bytes <= 0 || bytes > maximum || asset.GetProperty("state").GetString() != "uploaded" ||
                    asset.GetProperty("browser_download_url").GetString() != expectedUrl ||
                    digest is null || !Regex.IsMatch(digest, "^sha256:[0-9a-fA-F]{64}$"))
                    throw new UpdateException("新版发布信息未通过校验，暂不安装。");
                // digest[7..] strips the 7-character "sha256:" prefix. Upper-casing matches the
                // upper-case hex that Convert.ToHexString produces in later comparisons.
                return new(name, new(expectedUrl), bytes, digest[7..].ToUpperInvariant());
            }
            var body = release.TryGetProperty("body", out var bodyElement) && bodyElement.ValueKind == JsonValueKind.String
                ? bodyElement.GetString()!
                : "";
            // Release notes longer than 8,000 characters are cut there and marked with an
            // ellipsis.
            if (body.Length > 8_000)
                body = body[..8_000] + "…";
            var discovered = new ClientRelease(latest,
                release.GetProperty("prerelease").GetBoolean() || latest.Preview.Length != 0,
                body,
                Asset($"TellaDex-{latest}-Windows-x64-Setup.exe", MaximumPackageBytes),
                Asset($"TellaDex-{latest}-Windows-x64-Portable.zip", MaximumPackageBytes),
                Asset("SHA256SUMS.txt", 128 * 1024));
            return new(discovered, latest);
        }
        catch (UpdateException)
        {
            // Errors that already carry a specific message pass through unchanged rather than
            // being replaced by the generic format error below.
            throw;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException or FormatException)
        {
            // Covers a missing property (KeyNotFoundException), a value of the wrong JSON kind
            // (InvalidOperationException) or an unparsable number.
            throw new UpdateException("更新信息格式无效，请稍后重试。");
        }
    }

    public async Task<DownloadedUpdate> DownloadAsync(ClientRelease release, UpdatePackageKind kind, string cacheRoot,
        IProgress<int>? progress = null, CancellationToken ct = default)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromMinutes(20));
        var asset = release.Asset(kind);
        // The checksum list is fetched and checked against its own size and digest from the feed.
        // The package's digest must then appear in that list, so two sources agree before any
        // package bytes are read.
        using var sums = await GetAssetAsync(release.Checksums.Url, deadline.Token).ConfigureAwait(false);
        var sumBytes = await ReadBoundedAsync(sums.Content, 128 * 1024, deadline.Token).ConfigureAwait(false);
        VerifyBytes(sumBytes, release.Checksums);
        ValidateChecksums(Encoding.UTF8.GetString(sumBytes), asset);
        var directory = UpdateFiles.CreateJob(cacheRoot);
        // Data goes to a ".download" file first. Only a complete, verified file is renamed to the
        // asset name.
        var partial = Path.Combine(directory, asset.Name + ".download");
        var final = Path.Combine(directory, asset.Name);
        try
        {
            using var response = await GetAssetAsync(asset.Url, deadline.Token).ConfigureAwait(false);
            // A declared Content-Length that differs from the feed's size aborts before any bytes
            // are read.
            if (response.Content.Headers.ContentLength is { } declared && declared != asset.Bytes)
                throw new UpdateException("更新包大小与发布记录不一致，已停止下载。");
            await using var input = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
            // CreateNew makes the write fail rather than overwrite if the partial file already
            // exists.
            await using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous))
            using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = new byte[64 * 1024];
                long total = 0;
                int lastPercent = -1;
                int count;
                while ((count = await input.ReadAsync(buffer, deadline.Token).ConfigureAwait(false)) != 0)
                {
                    total += count;
                    // Stops as soon as the stream exceeds the recorded size instead of reading the
                    // rest.
                    if (total > asset.Bytes)
                        throw new UpdateException("更新包超过发布记录的大小，已停止下载。");
                    sha.AppendData(buffer, 0, count);
                    await output.WriteAsync(buffer.AsMemory(0, count), deadline.Token).ConfigureAwait(false);
                    // Percent of the recorded size, for example 50 MiB of 200 MiB gives 25. Sizes
                    // from ParseFeed are always above zero, so the division is defined. Progress
                    // is reported only when the whole number changes.
                    var percent = (int)(total * 100 / asset.Bytes);
                    if (percent != lastPercent)
                    {
                        progress?.Report(percent);
                        lastPercent = percent;
                    }
                }
                // A short stream and a wrong hash are both rejected. The hex comparison relies on
                // Sha256 having been upper-cased in ParseFeed.
                if (total != asset.Bytes || Convert.ToHexString(sha.GetHashAndReset()) != asset.Sha256)
                    throw new UpdateException("更新包校验失败，已丢弃下载；请重试。");
                await output.FlushAsync(deadline.Token).ConfigureAwait(false);
                // Data is flushed to disk before the rename so the final name never points at
                // unwritten data.
                output.Flush(flushToDisk: true);
            }
            // A cancellation that arrives after the last read still keeps the file from being
            // promoted.
            deadline.Token.ThrowIfCancellationRequested();
            File.Move(partial, final);
            return new(release, kind, directory, final);
        }
        catch
        {
            // Any failure, cancellation included, removes the whole job folder before rethrowing.
            UpdateFiles.DeleteJob(directory, cacheRoot);
            throw;
        }
    }

    public static void ValidateChecksums(string text, ReleaseAsset asset)
    {
        // Each line must be 64 hex digits, a space, then a space or '*', then the file name. A
        // leading BOM and CRLF endings are tolerated.
        var matches = text.TrimStart('\uFEFF').Split('\n')
            .Select(line => Regex.Match(line.TrimEnd('\r'), "^([0-9a-fA-F]{64}) [ *](.+)$"))
            .Where(m => m.Success && m.Groups[2].Value == asset.Name)
            .ToArray();
        // Exactly one line may name the asset, and its digest is compared case-insensitively.
        if (matches.Length != 1 || !string.Equals(matches[0].Groups[1].Value, asset.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new UpdateException("更新包摘要与发布清单不一致，暂不安装。");
    }

    private static void VerifyBytes(byte[] bytes, ReleaseAsset asset)
    {
        if (bytes.Length != asset.Bytes || Convert.ToHexString(SHA256.HashData(bytes)) != asset.Sha256)
            throw new UpdateException("更新清单校验失败，请稍后重试。");
    }

    private async Task<HttpResponseMessage> GetAssetAsync(Uri initial, CancellationToken ct)
    {
        if (!IsDownloadUrl(initial)) throw new UpdateException("更新下载地址不受信任。");
        var current = initial;
        // Runs at most six requests, so up to five redirects are followed before the final throw.
        for (int redirects = 0; redirects <= 5; redirects++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, current);
            var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.OK) return response;
            if (response.StatusCode is HttpStatusCode.Moved or HttpStatusCode.Redirect or HttpStatusCode.RedirectMethod or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect)
            {
                var location = response.Headers.Location;
                response.Dispose();
                // A redirect without a Location header falls through to the final throw after the
                // loop.
                if (location is null) break;
                // Relative locations resolve against the URL just requested, and the result is
                // rechecked before it is fetched.
                current = location.IsAbsoluteUri ? location : new Uri(current, location);
                if (!IsDownloadUrl(current)) throw new UpdateException("更新下载跳转不受信任，已停止。");
                continue;
            }
            response.Dispose();
            throw new UpdateException("更新下载未完成，请确认网络后重试。");
        }
        throw new UpdateException("更新下载跳转过多，请稍后重试。");
    }

    /// <summary>
    /// Scheme, host and port must match Feed exactly and the path must lie under the download root.
    /// User info, query and fragment must all be empty.
    /// </summary>
    public static bool IsDownloadUrl(Uri url) =>
        url.IsAbsoluteUri && url.Scheme == Feed.Scheme && url.Port == Feed.Port && url.UserInfo.Length == 0 &&
        url.Fragment.Length == 0 && url.Host == Feed.Host &&
        url.AbsolutePath.StartsWith(Downloads.AbsolutePath, StringComparison.Ordinal) && url.Query.Length == 0;

    private static async Task<byte[]> ReadBoundedAsync(HttpContent content, int maximum, CancellationToken ct)
    {
        // A declared length over the cap fails at once. The read loop below still enforces the cap
        // when no length is declared.
        if (content.Headers.ContentLength is > 0 and var length && length > maximum)
            throw new UpdateException("更新信息超过允许大小。");
        await using var stream = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var output = new MemoryStream();
        var buffer = new byte[16 * 1024];
        int count;
        while ((count = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) != 0)
        {
            // The check runs before each write, so the buffer never grows past the maximum.
            if (output.Length + count > maximum) throw new UpdateException("更新信息超过允许大小。");
            output.Write(buffer, 0, count);
        }
        return output.ToArray();
    }

    public void Dispose() => _http.Dispose();
}
