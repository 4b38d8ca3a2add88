namespace PlatformSupport
{
    /// <summary>
    /// The desktop platforms the client runs on, and the outcomes of handing a URL to a browser.
    /// </summary>
    internal enum PlatformKind
    {
        Windows,
        Mac,
        Linux,
        OK,
        NoBrowser,
        Error
    }
}
