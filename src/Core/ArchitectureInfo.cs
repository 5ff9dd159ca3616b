/*
 * Reports the operating system's processor architecture; GetCurrentArch maps anything besides
 * Arm64 and X86 to "x64".
 */
using System.Runtime.InteropServices;

namespace ZaltaVan.Core.Native;

public static class ArchitectureInfo
{
    public static bool IsArm64() => RuntimeInformation.OSArchitecture == Architecture.Arm64;

    public static string GetCurrentArch() => RuntimeInformation.OSArchitecture switch
    {
        Architecture.Arm64 => "arm64",
        Architecture.X86 => "x86",
        _ => "x64"
    };
}
