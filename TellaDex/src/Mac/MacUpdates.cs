/*
 * Checks a fixed update manifest for a newer macOS release, then downloads and verifies its zip
 * package. CheckAsync reads the JSON release list under a size cap and a 25-second limit, and
 * Parse picks the highest eligible version, returning null unless it is newer than the running
 * build. Asset pins each file's name, URL, size and SHA-256 digest. DownloadAsync verifies the
 * checksum file against that digest and finds the package's line in it. It then streams the
 * package to a uniquely named temporary file while hashing, and moves it into place only after
 * size and hash agree.
 */
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using TellaDex.Platform;

namespace TellaDex.Mac;

// 检查、下载、校验和保存 macOS 更新包。
// 文件先写入临时名并原子替换，避免中断后留下看似完整的更新包。

sealed record MacAsset(string Name,Uri Url,long Size,string Sha256);
sealed record MacRelease(
    ReleaseVersion Version,
    string Notes,
    MacAsset Package,
    MacAsset Checksums);

sealed class MacUpdates:IDisposable{
    readonly HttpClient http;

    /// <summary>
    /// Drops any '+' build metadata, so "1.2.0+abc" yields "1.2.0".
    /// </summary>
    internal static string Current=>Assembly.GetExecutingAssembly()
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()!
        .InformationalVersion.Split('+')[0];
    internal static string Rid=>RuntimeInformation.ProcessArchitecture==Architecture.Arm64
        ?"osx-arm64":"osx-x64";

    public MacUpdates(HttpMessageHandler? handler=null){
        // 关闭重定向后服务端只能提供一个具体更新地址，识别和下载验证使用同一来源。
        var transport=handler??new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false};
        // The client timeout is infinite because each public method applies its own linked
        // deadline.
        http=new HttpClient(transport){Timeout=Timeout.InfiniteTimeSpan};
    }

    /// <summary>
    /// GetAsync applies this check before every request: HTTPS on the default port of the update
    /// host, under /downloads/macos/, with no user info, query, fragment or percent-escapes.
    /// </summary>
    internal static bool Allowed(Uri url)=>url.Scheme=="https"&&url.Host=="updates.example"
        &&url.IsDefaultPort&&url.UserInfo==""&&url.Query==""&&url.Fragment==""
        &&url.AbsolutePath.StartsWith("/downloads/macos/",StringComparison.Ordinal)
        &&!url.OriginalString.Contains('%');

    public async Task<MacRelease?> CheckAsync(bool includePreview,CancellationToken ct){
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(25));
        return Parse(await ReadAsync(new("https://updates.example/downloads/macos/update.json"),2*1024*1024,timeout.Token),
            ReleaseVersion.Parse(Current)!,Rid,includePreview);
    }

    internal static MacRelease? Parse(byte[] bytes,ReleaseVersion current,string rid,bool includePreview){
        // Only the two Mac runtime identifiers are accepted, since rid becomes part of the package
        // file name.
        if(rid is not ("osx-arm64" or "osx-x64"))
            throw new IOException("不支持的 Mac 芯片架构。");
        using var document=JsonDocument.Parse(bytes,new JsonDocumentOptions{MaxDepth=20});
        // A missing property such as draft or tag_name makes GetProperty throw, so every release
        // entry must carry them.
        if(document.RootElement.ValueKind!=JsonValueKind.Array||document.RootElement.GetArrayLength()>100)
            throw new IOException("更新清单无效。");
        JsonElement? selected=null;
        ReleaseVersion? latest=null;
        foreach(var release in document.RootElement.EnumerateArray()){
            if(release.GetProperty("draft").GetBoolean())continue;
            var version=ReleaseVersion.Parse(release.GetProperty("tag_name").GetString());
            // A tag is used only if the parsed version, written back with a leading "v", gives
            // exactly the same tag.
            if(version==null||release.GetProperty("tag_name").GetString()!="v"+version)continue;
            if(!includePreview&&(release.GetProperty("prerelease").GetBoolean()||version.Preview!=""))continue;
            // On equal versions the earlier release in the array is kept, because only a strictly
            // greater version replaces it.
            if(latest==null||version.CompareTo(latest)>0){latest=version;selected=release;}
        }
        // Null means no update: either nothing was eligible or the best candidate is not newer
        // than the current build.
        if(latest==null||latest.CompareTo(current)<=0)return null;
        // The package is capped at 512 MiB and the checksum file at 128 KiB. A missing body gives
        // empty notes.
        return new(
            latest,
            selected!.Value.TryGetProperty("body",out var body)?body.GetString()??"":"",
            Asset(selected!.Value,$"TellaDex-{latest}-{rid}.zip",latest,512L*1024*1024),
            Asset(selected!.Value,"SHA256SUMS.txt",latest,128L*1024));
    }

    static MacAsset Asset(JsonElement release,string name,ReleaseVersion version,long maximum){
        var matches=release.GetProperty("assets").EnumerateArray()
            .Where(x=>x.GetProperty("name").GetString()==name).ToArray();
        // Both zero matches and duplicate names fail.
        if(matches.Length!=1)throw new IOException("更新包缺失或重复。");
        var item=matches[0];
        // The URL is rebuilt from version and name, and the manifest's browser_download_url must
        // equal it exactly.
        var url=$"https://updates.example/downloads/macos/{version}/{name}";
        var digest=item.GetProperty("digest").GetString()??"";
        var size=item.GetProperty("size").GetInt64();
        if(item.GetProperty("browser_download_url").GetString()!=url
            ||item.GetProperty("state").GetString()!="uploaded"
            ||!Regex.IsMatch(digest,"^sha256:[a-fA-F0-9]{64}$")
            ||size<=0||size>maximum)
            throw new IOException("更新包校验信息无效。");
        // digest[7..] strips the "sha256:" prefix, leaving the 64 hex digits.
        return new(name,new(url),size,digest[7..]);
    }

    async Task<HttpResponseMessage> GetAsync(Uri url,CancellationToken ct){
        if(!Allowed(url))throw new IOException("更新地址不受信任。");
        var response=await http.GetAsync(url,HttpCompletionOption.ResponseHeadersRead,ct);
        // Any status other than 200 disposes the response and fails, including a redirect, which
        // the default handler does not follow.
        if(response.StatusCode!=HttpStatusCode.OK){response.Dispose();throw new IOException("暂时无法获取更新，请稍后重试。");}
        return response;
    }

    async Task<byte[]> ReadAsync(Uri url,int limit,CancellationToken ct){
        using var response=await GetAsync(url,ct);
        await using var input=await response.Content.ReadAsStreamAsync(ct);
        using var bytes=new MemoryStream();
        var buffer=new byte[8192];
        for(int read;(read=await input.ReadAsync(buffer,ct))>0;){
            // The check runs before each write, so the buffer never exceeds limit. A body of
            // exactly limit bytes is accepted.
            if(bytes.Length+read>limit)throw new IOException("更新信息超过允许大小。");
            bytes.Write(buffer,0,read);
        }
        return bytes.ToArray();
    }

    public async Task<string> DownloadAsync(MacRelease release,CancellationToken ct){
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromMinutes(20));
        // Reassigning ct makes the 20-minute limit, together with the caller's token, cover every
        // later step.
        ct=timeout.Token;
        var checksums=await ReadAsync(release.Checksums.Url,128*1024,ct);
        // The checksum file must match both its declared size and its digest before its contents
        // are used.
        if(checksums.Length!=release.Checksums.Size||
            !Convert.ToHexString(SHA256.HashData(checksums)).Equals(release.Checksums.Sha256,StringComparison.OrdinalIgnoreCase))
            throw new IOException("更新校验清单不匹配。");
        // Lines must have the form "hash, space, space-or-asterisk, name", and a leading BOM and
        // CRLF endings are tolerated. Exactly one line may name the package, and its hash must
        // equal the manifest digest.
        var entries=Encoding.UTF8.GetString(checksums).TrimStart('\uFEFF').Split('\n')
            .Select(x=>Regex.Match(x.TrimEnd('\r'),"^([a-fA-F0-9]{64}) [ *](.+)$"))
            .Where(m=>m.Success&&m.Groups[2].Value==release.Package.Name).ToArray();
        if(entries.Length!=1||!entries[0].Groups[1].Value.Equals(release.Package.Sha256,StringComparison.OrdinalIgnoreCase))
            throw new IOException("更新包摘要与清单不一致。");

        var root=Path.Combine(CoreSession.DataRoot,"Updates");
        PrivateFiles.Directory(root);
        var path=Path.Combine(root,release.Package.Name);
        // The random suffix keeps downloads from sharing a temporary file, and FileMode.CreateNew
        // fails rather than reuse an existing one.
        var partial=path+"."+Guid.NewGuid().ToString("N")+".download";
        try{
            using var response=await GetAsync(release.Package.Url,ct);
            // A declared Content-Length is checked early. When it is absent, the byte count in the
            // loop does the check.
            if(response.Content.Headers.ContentLength is {} length&&length!=release.Package.Size)
                throw new IOException("更新包长度不匹配。");
            await using var input=await response.Content.ReadAsStreamAsync(ct);
            using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long count=0;
            var buffer=new byte[1024*64];
            var options=new FileStreamOptions{Mode=FileMode.CreateNew,Access=FileAccess.Write,Share=FileShare.None};
            if(!OperatingSystem.IsWindows())options.UnixCreateMode=PrivateFiles.FileMode600;
            await using(var output=new FileStream(partial,options)){
                for(int read;(read=await input.ReadAsync(buffer,ct))>0;){
                    count+=read;
                    // Counting before writing stops an oversized body as soon as it passes the
                    // declared size.
                    if(count>release.Package.Size)throw new IOException("更新包超过声明大小。");
                    hash.AppendData(buffer,0,read);
                    await output.WriteAsync(buffer.AsMemory(0,read),ct);
                }
                await output.FlushAsync(ct);
                // The data is pushed to disk before the file is renamed into place.
                output.Flush(flushToDisk:true);
            }
            if(count!=release.Package.Size||!Convert.ToHexString(hash.GetHashAndReset())
                .Equals(release.Package.Sha256,StringComparison.OrdinalIgnoreCase))
                throw new IOException("更新包完整性校验失败。");
            PrivateFiles.CheckPath(path);
            // The final name appears only after size and hash match. Overwrite replaces an earlier
            // package with the same name.
            File.Move(partial,path,overwrite:true);
            return path;
        }finally{
            // After a successful move the temporary name no longer exists, so this only removes
            // partial or rejected downloads.
            if(File.Exists(partial))File.Delete(partial);
        }
    }
    public void Dispose()=>http.Dispose();
}
