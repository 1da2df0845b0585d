using System.Xml;
using Avalonia.Media;
using Avalonia.Svg.Skia;

namespace TellaDex.Desktop;

/// <summary>
/// The Avalonia twin of the Desktop SvgRenderer: the same asset path, reader limits and cache, with
/// the drawing done by Avalonia.Svg.Skia.
/// </summary>
internal static class SvgRenderer
{
    /// <summary>
    /// Keys compare case-insensitively, so "Icons/A.svg" and "icons/a.svg" share one entry.
    /// </summary>
    private static readonly Dictionary<string, IImage> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static IImage Load(string relativePath)
    {
        if (Cache.TryGetValue(relativePath, out var cached))
            return cached;
        var path = Path.Combine(AppContext.BaseDirectory, "assets", relativePath.Replace('/', Path.DirectorySeparatorChar));
        // DTDs are refused and nothing external is resolved. A document over 200,000 characters
        // makes the reader throw.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 200_000 };
        using var reader = XmlReader.Create(path, settings);
        reader.MoveToContent();
        var image = new SvgImage { Source = SvgSource.LoadFromSvg(reader.ReadOuterXml()) };
        // Only parsed images are cached, so a failing file is read again on the next call.
        Cache[relativePath] = image;
        return image;
    }
}
