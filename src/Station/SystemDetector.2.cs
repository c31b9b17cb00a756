/*
 * Reads the host operating system and process architecture from RuntimeInformation and maps the
 * pair to an asset label string. GetOperatingSystemAsset stores that label in the shared static
 * DetectedOS field and returns it. The field starts as null, so until a call assigns it, readers
 * of DetectedOS see null.
 */
using System.Runtime.InteropServices;

namespace TalroTix.Station
{
    public static class SystemDetector
    {
        public enum osType
        {
            windows,
            linux,
            mac
        }
        
        public static string DetectedOS;
        
        
        public static bool IsWindows()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        }
        public static bool IsMacOS()
        {
           return RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
        }
        public static bool IsLinux()
        {
           return RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
        }
        public static bool IsArm()
        {
            if (RuntimeInformation.ProcessArchitecture == Architecture.Arm)
            {
                return true;
            }

            return false;
        }
        public static bool IsArm64()
        {
            if (RuntimeInformation.ProcessArchitecture == Architecture.Arm64)
            {
                return true;
            }
            return false;
        }
        public static bool IsX86()
        {
            if (RuntimeInformation.ProcessArchitecture == Architecture.X86)
            {
                return true;
            }
            return false;
        }
        public static bool IsX64()
        {
            if (RuntimeInformation.ProcessArchitecture == Architecture.X64)
            {
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// The order of checks is Windows, then macOS, then Linux. Any other platform also falls
        /// through to linux.
        /// </summary>
        public static osType GetOperatingSystemEnum()
        {
            if (IsWindows())
            {
                return osType.windows;
            }

            if (IsMacOS())
            {
                return osType.mac;
            }

            if (IsLinux())
            {
                return osType.linux;
            }
            
            return osType.linux;
        }

        /// <summary>
        /// The Windows architecture checks have no else, but ProcessArchitecture has a single
        /// value, so at most one of them assigns. macOS always yields OSX-x64, whatever the
        /// architecture. On a platform that none of the checks match, or on Windows with an
        /// architecture not listed, DetectedOS keeps whatever value it held before.
        /// </summary>
        public static string GetOperatingSystemAsset()
        {
            if (IsWindows())
            {
                if (IsX64())
                {
                    DetectedOS = "Win-x64";

                }
                if (IsX86())
                {
                    DetectedOS = "Win-x86";
                }
                if (IsArm())
                {
                    DetectedOS = "Win-Arm";
                }
                if (IsArm64())
                {
                    DetectedOS = "Win-Arm64";
                }
                
             }

            if (IsMacOS())
            {
                DetectedOS = "OSX-x64";
            }
            if (IsLinux())
            {
                // Arm64 wins over Arm. An Arm64 process gets Linux-Arm64 and a 32-bit Arm process
                // gets Linux-Arm. Every other architecture, x86 included, gets Linux-x64.
                if (IsArm() || IsArm64())
                {
                    if (IsArm64())
                    {
                        DetectedOS = "Linux-Arm64";
                    }
                    else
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
    }
}
