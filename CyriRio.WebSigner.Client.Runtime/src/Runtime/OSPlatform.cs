/*
 * Platform kinds used to pick OS-specific paths and commands; GetCurrentOSPlatform yields only
 * Windows, OSX or Linux.
 */
namespace CyriRio.WebSigner.Client.Runtime
{
    internal enum OSPlatform
    {
        Windows = 0,
        OSX = 1,
        Linux = 2,
        Android = 3,
        iOS = 4,
    }
}
