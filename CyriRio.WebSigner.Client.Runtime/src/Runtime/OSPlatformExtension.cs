/*
 * Maps the running OS, as RuntimeInformation reports it, to the local OSPlatform enum by testing
 * Windows, then OSX, then Linux and returning the first match. Any other OS throws
 * PlatformNotSupportedException with the OS description, so callers never receive Android or iOS
 * from this method.
 */
using System.Runtime.InteropServices;

namespace CyriRio.WebSigner.Client.Runtime
{
    internal static class OSPlatformExtension
    {
        public static OSPlatform GetCurrentOSPlatform()
        {
            if (RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                return OSPlatform.Windows;
            }
            if (RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
            {
                return OSPlatform.OSX;
            }
            if (RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
            {
                return OSPlatform.Linux;
            }
            throw new System.PlatformNotSupportedException("Not supported desktop OS: " + RuntimeInformation.OSDescription);
        }
    }
}
