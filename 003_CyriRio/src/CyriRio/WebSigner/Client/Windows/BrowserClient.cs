using System;

namespace CyriRio.WebSigner.Client.Windows
{
    // TEMPORARY: replaced by the window issue's BrowserClient.
    public static class BrowserClient
    {
        public static void Run(Uri serverAppRootUri, string sessionId)
        {
            throw new InvalidOperationException("window not written yet");
        }
    }
}
