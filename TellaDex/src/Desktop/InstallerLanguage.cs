/*
 * Maps the language recorded by the installer's uninstall entry under the current user to a UI
 * code, or null.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace TellaDex.Desktop;

internal static class InstallerLanguage
{
    internal static string? Read()
    {
        try
        {
            using var view = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
            using var key = view.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{65B9AEB3-C8E6-4E9D-A1DB-6D317659FD8A}_is1");
            // A missing key or value, or an unknown name, gives null through Code; registry access
            // errors also give null.
            return Code(key?.GetValue("Inno Setup: Language") as string);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return null; }
    }

    internal static string? Code(string? name) => name switch
    {
        "chinesesimplified" => "zh",
        "english" => "en",
        "french" => "fr",
        _ => null,
    };
}
