using System;
using System.IO;

namespace TalroTix.Telemetry
{
  // How THIS broker was installed, where the installer can know and the operating system cannot.
  //
  // The value a package facility has to offer is the same thing in every case (a way to say which
  // package this used), so the value is stamped and the reader is one.
  //
  // A tarball has no package database at all, which is what reading the operating system's own answer would come up
  // against next; the recorded value outranks the machinery for the afternoon it is needed.
  public static class InstallChannel
  {
    public const string EnvVar = "CALROREL_DIST";
    public const string MarkerFileName = "dist";

    // Stamped into a file that is a contract between the broker build and a specific package's
    // layout, so adding a second stamp does not scatter the literal across the service and both
    // package hooks.

    public const string LinuxPackageMarker = "linux-package";

    // One value, because a deb and an rpm install to the same paths with the same service and the
    // same user, so nothing on disk could have told the two apart by itself. The hook knows which
    // tool is running it, which is the knowledge that was being thrown away.

    // The deb's own file list, written by dpkg at install - the same record the purge reads.
    internal const string DpkgListPath = "/var/lib/dpkg/info/calrorel-broker.list";

    // Where an RPM database lives on the distributions this release is built for. Two paths rather
    // than one, because one is what RHEL, Fedora and derivatives use and the other is what SUSE
    // moved to.
    internal static readonly string[] RpmDatabasePaths = { "/var/lib/rpm", "/usr/lib/sysimage/rpm" };

    public static readonly string[] Known = { "docker", "deb", "rpm", "msi", "tarball", "zip" };

    // The installed layout differs per channel (a service account, a data directory on a rewritable
    // filesystem), so the broker cannot see that difference on its own. This is how it does:
    // the environment variable, else the marker file the package wrote. The overload below takes
    // its inputs so the rule is testable with the file system stubbed out.
    public static string Resolve() => Resolve(Environment.GetEnvironmentVariable(EnvVar), ReadMarker(AppContext.BaseDirectory),
      p => File.Exists(p) || Directory.Exists(p));

    internal static string Resolve(string envValue, string markerValue, Func<string, bool> pathExists)
    {
      // A set environment variable wins over the marker file; whitespace-only counts as unset.
      var value = !string.IsNullOrWhiteSpace(envValue) ? envValue : markerValue;
      var v = value?.Trim().ToLowerInvariant();
      // Null, empty or blank input from both sources gives "unknown" rather than an empty string.
      if (string.IsNullOrEmpty(v)) return "unknown";

      // The generic package stamp is split into deb or rpm by what the package manager left on
      // disk; the dpkg list is checked first, so a host with both databases reports "deb".
      if (v == LinuxPackageMarker)
      {
        if (pathExists(DpkgListPath)) return "deb";
        if (System.Linq.Enumerable.Any(RpmDatabasePaths, pathExists)) return "rpm";
        // The stamp says a package installed it, but neither database was found, so the channel
        // stays undecided.
        return "unknown";
      }

      // Anything outside the known list, including a mistyped value, is reported as "unknown"
      // rather than passed through.
      return Array.Exists(Known, k => k == v) ? v : "unknown";
    }

    // The marker is written by the same package that put the binary in place, after the binary, so
    // it is present on every install that could have told this about itself. Absent on a tarball
    // or a container, which is the answer for those channels.
    internal static string ReadMarker(string directory)
    {
      try
      {
        // Only the first line is read, so a trailing newline or later lines in the file do not
        // affect the value.
        var path = Path.Combine(directory, MarkerFileName);
        if (!File.Exists(path)) return null;
        using var reader = new StreamReader(path);
        return reader.ReadLine();
      }
      catch { return null; }
    }
  }
}
