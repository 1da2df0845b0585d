using System.Runtime.InteropServices;

namespace TellaDex.Mac;

/// <summary>
/// The macOS "Reduce motion" accessibility setting, read from NSWorkspace.
/// </summary>
internal static class MacAccessibility
{
    const string ObjectiveC = "/usr/lib/libobjc.A.dylib";
    [DllImport(ObjectiveC)] static extern IntPtr objc_getClass(string name);
    [DllImport(ObjectiveC)] static extern IntPtr sel_registerName(string name);
    [DllImport(ObjectiveC, EntryPoint = "objc_msgSend")] static extern IntPtr SendObject(IntPtr receiver, IntPtr selector);
    [DllImport(ObjectiveC, EntryPoint = "objc_msgSend")] static extern byte SendBoolean(IntPtr receiver, IntPtr selector);

    /// <summary>
    /// False off macOS. On macOS a native call that fails throws, so the self-test notices it.
    /// </summary>
    public static bool ReduceMotion
    {
        get
        {
            if (!OperatingSystem.IsMacOS()) return false;
            // NSWorkspace lives in AppKit, which is not loaded yet in the command-line modes.
            NativeLibrary.Load("/System/Library/Frameworks/AppKit.framework/AppKit");
            var workspace = SendObject(objc_getClass("NSWorkspace"), sel_registerName("sharedWorkspace"));
            if (workspace == IntPtr.Zero) throw new InvalidOperationException("NSWorkspace unavailable");
            return SendBoolean(workspace, sel_registerName("accessibilityDisplayShouldReduceMotion")) != 0;
        }
    }
}
