/*
 * Maps the running operating system to a PlatformKind by checking Windows, then Linux, then macOS,
 * returning the first match.
 */
using System;
using System.Runtime.InteropServices;
using CyriRio.WebSigner;
using CyriRio.WebSigner.Client;
using CyriRio.WebSigner.Client.UI;

namespace PlatformSupport
{
  internal abstract class PlatformProbe
  {
    public static PlatformKind DetectPlatform()
    {
      if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return PlatformKind.Windows;
      if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) return PlatformKind.Linux;
      if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return PlatformKind.Mac;
      // No match throws, with the localized message filled in with the OS description.
      throw new PlatformNotSupportedException(string.Format(CyriRio.WebSigner.Client.Properties.Resources.OperatingSystemNotSupported,
      RuntimeInformation.OSDescription));
    }
  }
}
