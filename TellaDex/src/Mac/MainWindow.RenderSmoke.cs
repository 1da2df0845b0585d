using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace TellaDex.Mac;

public sealed partial class MainWindow
{
    /// <summary>
    /// --render-smoke: draws the home hero, as this window laid it out, into a PNG at path. The
    /// result is the exit code: 1 when the hero never got a size.
    /// </summary>
    internal async Task<int> RenderSmokeAsync(string path)
    {
        // Background priority runs after the pending layout and render passes.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
        var bounds = RenderHeroBounds;
        if (hero is null || bounds.Width < 1 || bounds.Height < 1) return 1;
        using var bitmap = new RenderTargetBitmap(new PixelSize((int)Math.Ceiling(bounds.Width), (int)Math.Ceiling(bounds.Height)));
        bitmap.Render(hero);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        bitmap.Save(path);
        return 0;
    }
}
