/*
 * Maps the running process's operating system and processor architecture to an enum value and to
 * an asset name string, using RuntimeInformation checks. GetOperatingSystemEnum tests Windows,
 * then macOS, then Linux. GetOperatingSystemAsset stores its chosen name in the shared static
 * DetectedOS and returns that field.
 */
using System.Runtime.InteropServices;

namespace TalroTix.Station;

public static class SystemDetector
{
    /// <summary>
    /// Written only by GetOperatingSystemAsset and never reset, so it stays null until a branch
    /// matches and otherwise keeps the value from an earlier call.
    /// </summary>
    public static string? DetectedOS;

    public static bool IsWindows()
    {
        return RuntimeInformation.IsOSPlatform( OSPlatform.Windows );
    }

    public static bool IsMacOS()
    {
        return RuntimeInformation.IsOSPlatform( OSPlatform.OSX );
    }

    public static bool IsLinux()
    {
        return RuntimeInformation.IsOSPlatform( OSPlatform.Linux );
    }

    public static bool IsArm()
    {
        if ( RuntimeInformation.ProcessArchitecture == Architecture.Arm ) return true;
        return false;
    }

    public static bool IsArm64()
    {
        if ( RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ) return true;
        return false;
    }

    public static bool IsX86()
    {
        if ( RuntimeInformation.ProcessArchitecture == Architecture.X86 ) return true;
        return false;
    }

    public static bool IsX64()
    {
        if ( RuntimeInformation.ProcessArchitecture == Architecture.X64 ) return true;
        return false;
    }


    /// <summary>
    /// Any platform other than Windows or macOS, for example FreeBSD, falls through to linux.
    /// </summary>
    public static osType GetOperatingSystemEnum()
    {
        if ( IsWindows() )
        {
            return osType.windows;
        }
        else if ( IsMacOS() )
        {
            return osType.mac;
        }
        else if ( IsLinux() )
        {
            return osType.linux;
        }

        return osType.linux;
    }

    /// <summary>
    /// A process reports one architecture, so at most one of the Windows checks assigns; on Windows
    /// x64 only "Win-x64" is set.
    /// </summary>
    public static string? GetOperatingSystemAsset()
    {
        if ( IsWindows() )
        {
            if ( IsX64() )
            {
                DetectedOS = "Win-x64";
            }

            if ( IsX86() )
            {
                DetectedOS = "Win-x86";
            }

            if ( IsArm() )
            {
                DetectedOS = "Win-Arm";
            }

            if ( IsArm64() )
            {
                DetectedOS = "Win-Arm64";
            }
        }

        if ( IsMacOS() )
        {
            // Architecture is not tested here, so an Arm64 process on macOS also gets "OSX-x64".
            DetectedOS = "OSX-x64";
        }

        if ( IsLinux() )
        {
            // On Linux, Arm and Arm64 are named separately, and every other architecture, X86
            // included, becomes "Linux-x64".
            if ( IsArm() || IsArm64() )
            {
                if ( IsArm64() )
                {
                    DetectedOS = "Linux-Arm64";
                }

                if ( IsArm() )
                {
                    DetectedOS = "Linux-Arm";
                }
            }
            else
            {
                DetectedOS = "Linux-x64";
            }
        }

        return DetectedOS;
    }

    public enum osType
    {
        windows,
        linux,
        mac
    }
}
