using System.Xml;
using Avalonia.Media;
using Avalonia.Svg.Skia;

namespace TellaDex.Desktop;

/// <summary>
/// The Avalonia side of src/Desktop/SvgRenderer.cs: Load keeps its asset path, reader limits and
/// cache, and Avalonia.Svg.Skia draws the document.
/// </summary>
internal static partial class SvgRenderer
{
    internal static IImage Parse(XmlReader reader)
    {
        reader.MoveToContent();
        return new SvgImage { Source = SvgSource.LoadFromSvg(reader.ReadOuterXml()) };
    }
}
