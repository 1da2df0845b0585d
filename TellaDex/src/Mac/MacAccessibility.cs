using System.Runtime.InteropServices;

namespace TellaDex.Mac;

/// <summary>
/// The macOS "reduce motion" accessibility setting, read from NSWorkspace. False on other systems.
/// </summary>
internal static class MacAccessibility
{
    private const string ObjC = "/usr/lib/libobjc.A.dylib";
    [DllImport(ObjC)] private static extern IntPtr objc_getClass(string name);
    [DllImport(ObjC)] private static extern IntPtr sel_registerName(string name);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern IntPtr Send(IntPtr receiver, IntPtr selector);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] [return: MarshalAs(UnmanagedType.I1)] private static extern bool SendBool(IntPtr receiver, IntPtr selector);

    /// <summary>
    /// Throws when the native call cannot be made, so the self-test reports it.
    /// </summary>
    public static bool ReduceMotion
    {
        get
        {
            if (!OperatingSystem.IsMacOS()) return false;
            // NSWorkspace lives in AppKit, which is not loaded yet in the helper and self-test modes.
            NativeLibrary.Load("/System/Library/Frameworks/AppKit.framework/AppKit");
            var workspace = Send(objc_getClass("NSWorkspace"), sel_registerName("sharedWorkspace"));
            if (workspace == IntPtr.Zero) throw new InvalidOperationException("NSWorkspace unavailable");
            return SendBool(workspace, sel_registerName("accessibilityDisplayShouldReduceMotion"));
        }
    }
}
