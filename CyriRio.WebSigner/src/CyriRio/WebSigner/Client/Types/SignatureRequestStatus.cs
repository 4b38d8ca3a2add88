namespace CyriRio.WebSigner.Client.Types
{
    /// <summary>
    /// State of one signature request; a timed-out request can no longer be opened.
    /// </summary>
    public enum SignatureRequestStatus
    {
        Pending = 0,

        Timeout
    }
}
