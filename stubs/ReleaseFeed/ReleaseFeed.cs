// Stands in for the release feed the updaters read (https://telladex.example/downloads/windows/update.json,
// https://updates.example/downloads/macos/update.json) and the assets beside it: a plain static HTTP server
// over a folder, on 127.0.0.1 only. Lay the folder out like the feed: downloads/windows/update.json,
// downloads/windows/<version>/<asset>, SHA256SUMS.txt among the assets. Point the Windows client at it with
// TELLADEX_UPDATE_FEED=http://127.0.0.1:<port>/downloads/windows/update.json.
using Microsoft.Extensions.FileProviders;

namespace TellaDex.Stubs;

public static class ReleaseFeed
{
    /// <summary>Serves the folder on 127.0.0.1:port (0 = a free port); the app's Urls give the address.</summary>
    public static async Task<WebApplication> StartAsync(string folder, int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Path.GetFullPath(folder)), ServeUnknownFileTypes = true });
        await app.StartAsync();
        return app;
    }

    public static async Task<int> Main(string[] args)
    {
        if (args.Length is < 1 or > 2 || !Directory.Exists(args[0]))
        {
            Console.Error.WriteLine("usage: ReleaseFeed <folder> [port]");
            return 2;
        }
        await using var app = await StartAsync(args[0], args.Length == 2 ? int.Parse(args[1]) : 0);
        Console.WriteLine(app.Urls.First());
        await app.WaitForShutdownAsync();
        return 0;
    }
}
