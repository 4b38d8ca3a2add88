/*
 * Shows a busy indicator only when an operation outlasts a short delay, and keeps it on screen
 * long enough to avoid flicker, raising property-change notifications for any bound view.
 * BeginWaiting schedules a background task that, after 200 ms, sets the message and visibility
 * under a lock unless EndWaiting has already run. EndWaiting pads the display to one second and
 * then clears it under the same lock. The second namespace wraps an RSA key provider as a signing
 * key: the RSA object is fetched at construction when no password is needed, otherwise SetPassword
 * must supply it before signing.
 */
namespace CyriRio.WebSigner.Client.UI
{
    using global::System;
    using global::System.ComponentModel;
    using global::System.Runtime.CompilerServices;
    using global::System.Threading;
    using global::System.Threading.Tasks;

    public sealed class WaitingInfo : INotifyPropertyChanged
    {
        private string message;
        private bool isVisible;
        /// <summary>
        /// Starts as true so the object counts as idle until BeginWaiting clears it.
        /// </summary>
        private bool isCanceled = true;
        /// <summary>
        /// Set only once the indicator has actually been shown; null tells EndWaiting there is
        /// nothing to pad.
        /// </summary>
        private DateTime? waitingStartTime;
        private readonly object taskLocker = new object();

        private event PropertyChangedEventHandler propertyChanged;

        public void BeginWaiting(string waitingMessage)
        {
            // Cleared before the task starts, so an EndWaiting call arriving during the 200 ms
            // delay sets it back to true and the task then shows nothing.
            this.isCanceled = false;
            Task.Run(() =>
            {
                Thread.Sleep(200);//a few milliseconds of delay in case the process gets finished quickly
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(this.taskLocker, ref lockTaken);
                    // Checked under the lock so the show step and EndWaiting's hide step cannot
                    // interleave.
                    if (!this.isCanceled)
                    {
                        this.waitingStartTime = DateTime.Now;
                        this.Message = waitingMessage;
                        this.IsVisible = true;
                    }
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(this.taskLocker);
                }
            });
        }

        public async Task EndWaiting()
        {
            //keep the indicator visible for at least one second (so as to avoid flickering)
            if (this.waitingStartTime != null)
            {
                TimeSpan timeSpan = DateTime.Now - this.waitingStartTime.Value;
                int elapsedMilliseconds = (int)timeSpan.TotalMilliseconds;
                // For example, if the indicator appeared 300 ms ago, the call waits another 700 ms
                // before hiding it.
                if (elapsedMilliseconds < 1000)
                {
                    await Task.Delay(1000 - elapsedMilliseconds);
                }
            }
            bool lockTaken = false;
            try
            {
                Monitor.Enter(this.taskLocker, ref lockTaken);
                this.isCanceled = true;//breaks waiting loop
                this.waitingStartTime = null;
                this.IsVisible = false;
                this.Message = "";
            }
            finally
            {
                if (lockTaken) Monitor.Exit(this.taskLocker);
            }
        }

        public bool IsVisible
        {
            get { return this.isVisible; }
            private set
            {
                this.isVisible = value;
                this.NotifyPropertyChanged();
            }
        }

        public string Message
        {
            get { return this.message; }
            private set
            {
                this.message = value;
                this.NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Explicit implementation makes the event reachable only through the
        /// INotifyPropertyChanged interface.
        /// </summary>
        event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
        {
            add
            {
                this.propertyChanged += value;
            }
            remove
            {
                this.propertyChanged -= value;
            }
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the setters pass no argument.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copies the delegate so a handler removed between the null check and the call cannot
            // leave a null invocation.
            PropertyChangedEventHandler handler = this.propertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}

namespace Keys
{
    using global::System;
    using global::System.Security.Cryptography;
    using CyriRio.WebSigner.Client.Signing;

    internal class ProtectedPrivateKey : IPrivateKey
    {
        private readonly App.Keys.IRsaKeyProvider module;
        private RSA cspRsa;

        public ProtectedPrivateKey(App.Keys.IRsaKeyProvider module)
        {
            if (module == null)
            {
                throw new ArgumentNullException("module");
            }
            this.module = module;
            // When no password is needed the key is loaded now, so PrivateKeyPasswordRequired
            // reports false at once.
            if (!this.module.PrivateKeyPasswordRequired)
            {
                this.cspRsa = this.module.GetPrivateKey(null);
            }
        }

        public byte[] SignHash(byte[] hash, CyriRio.WebSigner.HashAlgorithmName hashAlgorithmName)
        {
            // Both signing methods use PKCS#1 v1.5 padding and need the key loaded, either in the
            // constructor or through SetPassword.
            return this.cspRsa.SignHash(hash, hashAlgorithmName.NetCoreHashAlgorithmName, RSASignaturePadding.Pkcs1);
        }

        public byte[] SignData(byte[] data, CyriRio.WebSigner.HashAlgorithmName hashAlgorithmName)
        {
            return this.cspRsa.SignData(data, 0, data.Length, hashAlgorithmName.NetCoreHashAlgorithmName, RSASignaturePadding.Pkcs1);
        }

        public bool IsReadyForSha2()
        {
            return true;
        }

        public bool PrivateKeyPasswordRequired
        {
            // Derived from whether the key is loaded, so it turns false after a successful
            // SetPassword.
            get { return this.cspRsa == null; }
        }

        public void SetPassword(string password)
        {
            // Only one load is allowed; a second call, or a call when no password was needed,
            // throws.
            if (this.cspRsa != null)
            {
                throw new InvalidOperationException();
            }
            this.cspRsa = this.module.GetPrivateKey(password);
        }
    }
}
