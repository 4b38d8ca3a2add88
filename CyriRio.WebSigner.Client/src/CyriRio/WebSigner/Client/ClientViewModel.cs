using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using App.Sessions;
using Server;

using CyriRio.WebSigner.Client.Certificates;
using CyriRio.WebSigner.Client.Signing;
using CyriRio.WebSigner.Client.UI;

namespace CyriRio.WebSigner.Client
{
	/// <summary>
	/// client view model
	/// </summary>
	public class ClientViewModel : ViewModelBase
	{
		// private fields

		private readonly ConcurrencyObservableCollection<SignatureRequestItem> _signatureRequests;
		private readonly ConcurrencyObservableCollection<CertificateItem> _certificates;
		private readonly ServerConfig _serverConfig;
		private ISignatureSessionClient _service;

		private Task<SignatureRequestItem[]> _connectingTask = null;
		private CancellationTokenSource _aliveCancelTokenSource = null;

		private SignatureSessionRequest _session = null;
		private CertificateItem _selectedCert = null;
		private string _sessionId = null;

		private Func<string, Task<string>> _showPasswordDialogFunc = null;
		private Func<Task<NetworkCredential>> _showCredentialsDialogFunc = null;
		private Func<Task<AddCertificateDialogResult>> _showAddCertificateDialogFunc = null;
		private Func<string, Task> _showErrorMessageBox = null;

		private readonly ReadOnlyObservableCollection<CertificateItem> _readonlyCertificates;
		private readonly ReadOnlyObservableCollection<SignatureRequestItem> _readonlySignatureRequests;

		public sealed class AddCertificateDialogResult
		{
			public AddCertificateDialogResult(bool hasChanges, string selectedCertificateThumbprint = null)
			{
				this.HasChanges = hasChanges;
				this.SelectedCertificateThumbprint = selectedCertificateThumbprint;
			}

			public bool HasChanges { get; }
			public string SelectedCertificateThumbprint { get; }
		}

		/// <summary>
		/// initializes a new instance of the <see cref="ClientViewModel"/> class
		/// </summary>
		public ClientViewModel(Uri serverAppRootUri, string sessionId)
		{
			_signatureRequests = new ConcurrencyObservableCollection<SignatureRequestItem>(this);
			_certificates = new ConcurrencyObservableCollection<CertificateItem>(this);

			// create readonly collections
			_readonlyCertificates = new ReadOnlyObservableCollection<CertificateItem>(_certificates);
			_readonlySignatureRequests = new ReadOnlyObservableCollection<SignatureRequestItem>(_signatureRequests);

			// create command

			this.Sign = new SignCommand(this);
			this.AddCertificate = new AddCertificateCommand(this);

			this.ShowStatusMessage(Properties.Resources.WaitConnection, true);

			_serverConfig = ServerConfig.Load(serverAppRootUri);
			// The connection starts while the view is still being built; WaitForConnectingResult
			// is where its requests are added to the collection.
			_connectingTask = this.ConnectToSession(serverAppRootUri, sessionId);
			this.ServerUrl = serverAppRootUri?.GetLeftPart(UriPartial.Authority) ?? string.Empty;
		}

		// public properties

		/// <summary>
		/// gets the certificates collection
		/// </summary>
		public ReadOnlyObservableCollection<CertificateItem> Certificates => _readonlyCertificates;

		/// <summary>
		/// gets or sets the selected certificate
		/// </summary>
		public CertificateItem SelectedCertificate
		{
			get => _selectedCert;
			set
			{
				_selectedCert = value;
				this.ValidateSelectedCertificate();
				this.OnPropertyChanged(nameof(this.SelectedCertificate));
				this.Sign.NotifyCanExecuteChanged();
			}
		}

		/// <summary>
		/// gets the signature requests collection
		/// </summary>
		public ReadOnlyObservableCollection<SignatureRequestItem> SignatureRequests => _readonlySignatureRequests;

		private string _connectionStatusText;
		/// <summary>
		/// gets some string with information to current connection status
		/// </summary>
		public string ConnectionStatusText
		{
			get => _connectionStatusText;
			private set => _connectionStatusText = value;
		}

		private bool _connectionStatusIsValid;
		/// <summary>
		/// gets the value indicating if connection status text is in valid state
		/// </summary>
		public bool IsValidConnectionStatus
		{
			get => _connectionStatusIsValid;
			private set => _connectionStatusIsValid = value;
		}

		private string _certificateErrorText;
		/// <summary>
		/// gets the certificate error
		/// </summary>
		public string CertificateErrorText
		{
			get => _certificateErrorText;
			private set
			{
				_certificateErrorText = value;
				this.OnPropertyChanged(nameof(this.CertificateErrorText));
			}
		}

		/// <summary>
		/// gets the application name
		/// </summary>
		public string ApplicationName => _session?.ApplicationName;
		/// <summary>
		/// gets the server url
		/// </summary>
		public string ServerUrl { get; }

		/// <summary>
		/// gets the logo of the session or the default logo
		/// </summary>
		public byte[] Logo
		{
			get => _serverConfig?.Logo ?? ReadBytes("/Content/Images/logo.png");
		}

		/// <summary>
		/// gets the background image
		/// </summary>
		public byte[] BackgroundImage => ReadBytes("/Content/Images/background.png");

		/// <summary>
		/// gets the add image
		/// </summary>
		public byte[] AddImage => ReadBytes("/Content/Images/add.png");

		/// <summary>
		/// gets the application icon
		/// </summary>
		public byte[] SignerIco => ReadBytes("/Content/favicon.ico");

		/// <summary>
		/// gets the signature command
		/// </summary>
		public SignCommand Sign { get; }

		public AddCertificateCommand AddCertificate { get; }

		/// <summary>
		/// gets the id of the active session
		/// </summary>
		private string ActiveSessionId => _session != null ? _session.SessionId : _sessionId;

		// public methods

		/// <summary>
		/// sets the method that should user interactive (message boxes, dialog, etc.) have
		/// </summary>
		/// <param name="dispatcherInvokeFunc">function that invokes action in GUI thread</param>
		/// <param name="closeWindowAction">action that closes window</param>
		/// <param name="showPasswordDialogFunc">display dialog for entry of private key password</param>
		/// <param name="showCredentialsDialogFunc">display dialog for entry of server credentials</param>
		/// <param name="showAddCertificateDialogFunc">displays dialog for adding certificates</param>
		/// <param name="showErrorMessageBox">display message error box method</param>
		public void SetUserInteractiveAction(Func<Action, Task> dispatcherInvokeFunc, Action closeWindowAction,
			Func<string, Task<string>> showPasswordDialogFunc, Func<Task<NetworkCredential>> showCredentialsDialogFunc,
			Func<Task<AddCertificateDialogResult>> showAddCertificateDialogFunc, Func<string, Task> showErrorMessageBox)
		{
			// store function to get access to GUI thread
			_dispatcherInvokeFunc = dispatcherInvokeFunc;

			// the sign command closes the window through the GUI thread
			this.Sign.SetPendingAction(() => dispatcherInvokeFunc(closeWindowAction));

			_showPasswordDialogFunc = showPasswordDialogFunc;
			_showCredentialsDialogFunc = showCredentialsDialogFunc;
			_showAddCertificateDialogFunc = showAddCertificateDialogFunc;
			_showErrorMessageBox = showErrorMessageBox;
		}

		/// <summary>
		/// waits for connecting result
		/// </summary>
		public async Task WaitForConnectingResult()
		{
			if (_connectingTask != null)
			{
				// wait until connection to session is established; the result is taken from the await,
				// because OnConnectionLost clears the field when the session has nothing to sign
				var requests = await _connectingTask;

				// the items are added after the await so the collection changes after connecting.
				foreach (var req in requests)
				{
					_signatureRequests.Add(req);
				}
			}

			this.ValidateSelectedCertificate();
			this.Sign.NotifyCanExecuteChanged();
		}

		internal bool CanSign =>
			_session != null && this.SelectedCertificate is CertificateItem cert && cert.Certificate != null && cert.CanUse;

		/// <summary>
		/// shows dialog for adding new certificate and reloads certificates
		/// </summary>
		internal async Task AddNewCertificate()
		{
			var dlgResult = await _showAddCertificateDialogFunc();
			if (dlgResult.HasChanges)
			{
				var certs = this.GetCertificatesWithInvalid();
				try
				{
					if (_session != null)
					{
						var session = _session;
						session.InvalidCertificates = await _service.GetInvalidCertificates(new SignatureSessionCertificates(
							_session.SessionId, certs.Select(c => c.Certificate).ToArray()));
					}
					this.ApplyInvalidCertificates(certs);
				}
				catch (Exception ex)
				{
					this.OnErrorOccurred(ex);
					this.ShowStatusMessage(GetErrorMessage(ex), false);
				}
			}

			// SelectedCertificate may be null after reloading (no certificate was listed before).
			if (dlgResult.SelectedCertificateThumbprint == null ||
				string.Equals(dlgResult.SelectedCertificateThumbprint, this.SelectedCertificate?.GetIdentityKey(), StringComparison.OrdinalIgnoreCase))
			{
				return;
			}

			this.SelectedCertificate = this.Certificates.FirstOrDefault(c =>
				string.Equals(c.GetIdentityKey(), dlgResult.SelectedCertificateThumbprint, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// cancels active session on server
		/// </summary>
		public async Task CancelActiveSession()
		{
			Console.WriteLine("Canceling active session");
			if (_session != null || _connectingTask != null)
			{
				// call this only if service was active at least once
				try
				{
					// The loop is stopped before CancelSession so it does not close the window
					// while the cancel call is still running.
					this.StopAliveLoop();
					if (this.ActiveSessionId != null)
					{
						await _service.CancelSession(this.ActiveSessionId).ConfigureAwait(false);
					}
				}
				catch (Exception ex)
				{
					this.OnErrorOccurred(ex);
				}
				this.OnConnectionLost();
			}
		}

		/// <summary>
		/// signs contents with selected certificate and sends signatures to server
		/// </summary>
		internal async Task<bool> SignAsync()
		{
			if (_session == null)
			{
				throw new InvalidOperationException("Invalid session state");
			}
			if (this.SelectedCertificate?.Certificate == null)
			{
				throw new InvalidOperationException("Invalid certificate state");
			}

			// Stays true unless the server accepts the response, so the finally block cancels the
			// session on every other outcome, including an early return.
			var cancelSession = true;
			SignatureSessionResponse response = null;

			try
			{
				// request for private key password
				if (this.SelectedCertificate.PrivateKey.PrivateKeyPasswordRequired &&
					!await this.TestCertificatePasswordAndRequest())
				{
					return false;
				}

				this.WaitingInfo.BeginWaiting(Properties.Resources.SigningInProcess);
				// The alive loop is stopped before signing so it cannot close the window while the
				// signature is being created or sent.
				this.StopAliveLoop();

				if (await this.LoadContentsToSign())
				{
					Console.WriteLine(string.Concat(new string[]{
						Properties.Resources.CertificateSelected,
						SelectedCertificate.Name,
						Properties.Resources.ClickToOkToContinue,
						SelectedCertificate.Certificate.ToString(),
						Properties.Resources.ElementsInFileToBeCreated
					}));

					var signatures = await new global::Signing.SignatureService(this.SelectedCertificate)
						.SignBatchAsync(_session.SignatureRequests);
					Console.WriteLine(Properties.Resources.AllSignaturesCreated);

					response = new SignatureSessionResponse(this.ActiveSessionId, SelectedCertificate.Certificate, signatures);
					// remember certificate for next sessions
					_serverConfig.LastSelectedCertificateThumbprint = this.SelectedCertificate.GetIdentityKey();
				}
			}
			catch (UserFriendlyCryptographicException ufcex)
			{
				// A cancelled password dialog sends no response; response stays null, so the
				// session is cancelled below instead of ended with an error.
				if (ufcex.MessageType != UserFriendlyCryptographicException.UserFriendlyMessageType.Canceled)
				{
					response = new SignatureSessionResponse(this.ActiveSessionId, ufcex.Message);
					this.OnErrorOccurred(ufcex);
				}
			}
			catch (Exception ex)
			{
				// update connection status
				response = new SignatureSessionResponse(this.ActiveSessionId, GetErrorMessage(ex));
				this.OnErrorOccurred(ex);
			}

			try
			{
				try
				{
					// A null response here means contents could not be loaded or the user
					// cancelled; true is returned but cancelSession is still set, so the session
					// is cancelled.
					if (response == null)
					{
						return true;
					}

					// send response to web page
					if (!await _service.EndSession(response))
					{
						this.ShowStatusMessage(Properties.Resources.SignatureCanceled, false);
						return false;
					}

					cancelSession = false;
					return true;
				}
				catch (Exception ex)
				{
					this.OnErrorOccurred(ex);
					this.ShowStatusMessage(GetErrorMessage(ex), false);
					return false;
				}
			}
			finally
			{
				if (cancelSession)
				{
					await this.CancelActiveSession();
				}
				// The session is always dropped after a signing attempt, whether it succeeded or
				// failed, so the view model cannot sign twice in one session.
				this.OnConnectionLost();
				await this.WaitingInfo.EndWaiting();
			}
		}

		// non-public methods

		/// <summary>
		/// reads given embedded resource
		/// </summary>
		private static byte[] ReadBytes(string resourceName)
		{
			using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
			{
				var buffer = new byte[stream.Length];
				// A single Read call is relied on to fill the whole buffer; a missing resource
				// makes stream null and throws here.
				stream.Read(buffer, 0, (int)stream.Length);
				return buffer;
			}
		}

		/// <summary>
		/// tests whether arguments contain at least two items
		/// </summary>
		internal static bool HasTwoItems(string[] args)
		{
			return args != null && args.Length >= 2;
		}

		/// <summary>
		/// gets uri from first argument
		/// </summary>
		internal static Uri ToUri(string[] args)
		{
			return HasTwoItems(args) ? new Uri(args[0]) : null;
		}

		/// <summary>
		/// marks certificates that are invalid for the session
		/// </summary>
		private void ApplyInvalidCertificates(CertificateItem[] certs)
		{
			if (_session == null)
			{
				return;
			}

			if (_session.InvalidCertificates != null)
			{
				foreach (var invalid in _session.InvalidCertificates)
				{
					// First throws if the server names a thumbprint that is not in certs; the server
					// sends it in lower case, so it is matched without regard to case.
					certs.First(c => string.Equals(c.GetIdentityKey(), invalid.Thumbprint, StringComparison.OrdinalIgnoreCase)).MarkInvalid(invalid.ErrorMessage);
				}
			}

			var requests = _session.SignatureRequests;
			// SHA-2 support is only checked when at least one request uses SHA-256.
			if (requests == null || !requests.Any(r => r.HashAlgorithm == HashAlgorithmName.SHA256))
			{
				return;
			}

			foreach (var cert in this.Certificates.Where(c => c.PrivateKey != null))
			{
				cert.CheckSha2Support();
			}
		}

		/// <summary>
		/// loads user certificates and selects the remembered one
		/// </summary>
		internal CertificateItem[] GetCertificatesWithInvalid()
		{
			// Clearing first means the placeholder item and any earlier invalid marks are dropped
			// before the store is read again.
			_certificates.Clear();
			var allCerts = CertificateStoreProvider.GetCertificateItems();
			if (allCerts.Length == 0)
			{
				this.SelectedCertificate = null;
			}
			else
			{
				foreach (var cert in allCerts)
				{
					_certificates.Add(cert);
				}
				// The certificate remembered from the last session wins; otherwise a single
				// certificate is picked, and with several the placeholder forces the user to
				// choose.
				this.SelectedCertificate = allCerts.FirstOrDefault(IsLastSelectedCertificate);
				// test if no current certificate is selected
				if (this.SelectedCertificate == null)
				{
					// try select only certificate
					if (allCerts.Length == 1)
					{
						this.SelectedCertificate = allCerts[0];
					}
					else
					{
						// add "select certificate" item
						_certificates.Insert(0, CertificateItem.SelectCertificatePlaceholder);
						this.SelectedCertificate = CertificateItem.SelectCertificatePlaceholder;
					}
				}
			}
			this.ValidateSelectedCertificate();
			return allCerts;
		}

		/// <summary>
		/// takes logo from session if it has one
		/// </summary>
		private void UpdateLogo()
		{
			var oldLogo = _serverConfig.Logo;
			if (!_session.UseCachedCustomLogo)
			{
				_serverConfig.Logo = _session.LogoBitmap;
			}
			// The comparison is by reference, so the change event fires only when a different
			// array is assigned.
			if (oldLogo != _serverConfig.Logo)
			{
				this.OnPropertyChanged(nameof(this.Logo));
			}
		}

		/// <summary>
		/// validates whether is selected certificate in valid state
		/// </summary>
		private void ValidateSelectedCertificate()
		{
			if (this.SelectedCertificate == null)
			{
				this.CertificateErrorText = Properties.Resources.NoCertificate;
			}
			else if (this.SelectedCertificate == CertificateItem.SelectCertificatePlaceholder)
			{
				this.CertificateErrorText = Properties.Resources.NoSelectedCertificate;
			}
			else if (this.SelectedCertificate.CanUse == false)
			{
				this.CertificateErrorText = string.Concat(Properties.Resources.CertificateIsNotValid,
					Environment.NewLine, this.SelectedCertificate.InvalidCertificateMessage);
			}
			else
			{
				this.CertificateErrorText = string.Empty;
			}
		}

		/// <summary>
		/// writes an error to log
		/// </summary>
		/// <param name="ex"></param>
		private void OnErrorOccurred(Exception ex)
		{
			Console.WriteLine(ex.ToString());
		}

		/// <summary>
		/// cleans up when connection to server end
		/// </summary>
		private void OnConnectionLost()
		{
			_signatureRequests.Clear();
			this.StopAliveLoop();
			_session = null;
			_connectingTask = null;
		}

		/// <summary>
		/// stops the loop that tests whether session is alive
		/// </summary>
		private void StopAliveLoop()
		{
			if (_aliveCancelTokenSource == null)
			{
				return;
			}
			if (!_aliveCancelTokenSource.IsCancellationRequested)
			{
				_aliveCancelTokenSource.Cancel();
			}
			_aliveCancelTokenSource.Dispose();
			// The source is disposed and cleared here, so the next alive loop must create a fresh
			// one; calling this twice is harmless because of the null check above.
			_aliveCancelTokenSource = null;
		}

		/// <summary>
		/// gets the messages of exception and its inner exceptions
		/// </summary>
		private static string GetErrorMessage(Exception ex)
		{
			var sb = new StringBuilder();
			AppendErrorDetails(ex, sb);
			return sb.ToString();
		}

		private static void AppendErrorDetails(Exception ex, StringBuilder sb)
		{
			sb.AppendLine(ex.Message);
			if (ex.InnerException != null)
			{
				AppendErrorDetails(ex.InnerException, sb);
			}
		}

		/// <summary>
		/// waits while current session on server is alive
		/// </summary>
		private void WaitForSessionIsAlive()
		{
			int errorCounter = 0;

			Exception err = null;

			// The loop ends on cancellation, after five consecutive failures, or once the session
			// is gone; a successful check resets the failure count to zero.
			while (!_aliveCancelTokenSource.IsCancellationRequested && errorCounter < 5 && _session != null)
			{
				var isAliveTask = _service.WaitForSessionIsAlive(this.ActiveSessionId);
				// delay until session is alive
				try
				{
					// Cancelling the token makes Wait throw, which is not an AggregateException;
					// this runs on a Task.Run thread, so that exception ends the loop without
					// reaching the caller.
					isAliveTask.Wait(_aliveCancelTokenSource.Token);
				}
				catch (AggregateException)
				{
				}
				if (isAliveTask.IsCanceled)
				{
					break;
				}
				if (isAliveTask.IsFaulted)
				{
					err = isAliveTask.Exception;
					++errorCounter;
					// wait some seconds before test again
					Task.Delay(errorCounter * 1000).Wait(_aliveCancelTokenSource.Token);
					continue;
				}
				if (isAliveTask.Result == false)
				{
					// session is not alive... probably canceled from browser
					Console.WriteLine(Properties.Resources.SessionIsDead);
					// The pending action closes the window through the GUI dispatcher, so this
					// background thread never touches the window directly.
					this.Sign.GetPendingAction().Invoke();
					break;
				}
				errorCounter = 0;
				err = null;
			}

			if (errorCounter != 0)
			{
				Console.WriteLine(Properties.Resources.ServerConnectionError);
				if (err != null)
				{
					this.OnErrorOccurred(err);
				}
			}
		}

		/// <summary>
		/// connects to server
		/// </summary>
		private async Task<SignatureRequestItem[]> ConnectToSession(Uri serverAppRootUri, string sessionId)
		{
			if (_session != null)
			{
				throw new InvalidOperationException("Session is already connected");
			}

			_sessionId = sessionId;
			var certs = this.GetCertificatesWithInvalid();

			// test input data
			if (serverAppRootUri == null)
			{
				// app cannot sign any data that should be signed currently
				this.ShowStatusMessage(Properties.Resources.BadInputArgs, false);
				return new SignatureRequestItem[0];
			}

			if (_service == null)
			{
				// The session id "mockup", compared case-insensitively, selects a different client
				// type; every other id connects to the real server.
				if (sessionId?.ToLowerInvariant() != "mockup")
				{
					_service = new global::App.Sessions.SignatureSessionClient(serverAppRootUri, this.RequestCredentials);
				}
				else
				{
					_service = new global::SignatureClient.SignatureSessionClient(serverAppRootUri);
				}
			}

			try
			{
				try
				{
					// connect to server and get list of documents to be signed
					_session = await _service.ConnectToSession(new SignatureSessionConnection(sessionId,
						certs.Select(c => c.Certificate).ToArray(), _serverConfig.Logo));
					Console.WriteLine(Properties.Resources.ConnectedToSession);
					this.OnPropertyChanged(nameof(this.ApplicationName));
					this.UpdateLogo();
					this.ApplyInvalidCertificates(certs);

					if (_session.SignatureRequests.Length == 0)
					{
						this.ShowStatusMessage(Properties.Resources.NotFoundContentForSigning, false);
						this.OnConnectionLost();
						Console.WriteLine("No content for signing");
						return new SignatureRequestItem[0];
					}

					// start session alive test
					_aliveCancelTokenSource = new CancellationTokenSource();
					// The alive check blocks on Wait, so it runs on the thread pool and is not
					// awaited; it stops through _aliveCancelTokenSource, never through this call.
					Task.Run(() => this.WaitForSessionIsAlive());

					this.ShowStatusMessage(Properties.Resources.SigningContent, true);
					Console.WriteLine("Waiting for signing");

					// Document links are built as the base download URL plus the session id and a
					// trailing slash, so relative document paths resolve beneath the session.
					var documentBaseUri = new Uri(string.Concat(_service.GetDocumentBaseDownloadUrl().ToString(), sessionId, "/"));
					// With one document the item gets no index; with several they are numbered
					// from 1, for example 1, 2, 3 for three documents.
					if (_session.SignatureRequests.Length <= 1)
					{
						return _session.SignatureRequests.Select(r => new SignatureRequestItem(this, r, documentBaseUri, null)).ToArray();
					}

					int index = 1;
					return _session.SignatureRequests.Select(r => new SignatureRequestItem(this, r, documentBaseUri, index++)).ToArray();
				}
				catch (Exception ex)
				{
					this.OnErrorOccurred(ex);
					this.ShowStatusMessage(GetErrorMessage(ex), false);
					return new SignatureRequestItem[0];
				}
			}
			finally
			{
				// _sessionId only covers the time before _session is set; ActiveSessionId prefers
				// _session once it exists.
				_sessionId = null;
			}
		}

		/// <summary>
		/// tests whether the certificate was selected last time
		/// </summary>
		/// <param name="c"></param>
		/// <returns>true when certificate was selected last time</returns>
		private bool IsLastSelectedCertificate(CertificateItem c)
		{
			return c.GetIdentityKey() == _serverConfig.LastSelectedCertificateThumbprint;
		}

		/// <summary>
		/// writes status message
		/// </summary>
		/// <param name="msg">status mesage</param>
		/// <param name="valid">specifies whether message content is valid state</param>
		private void ShowStatusMessage(string msg, bool valid = true)
		{
			if (this.IsValidConnectionStatus != valid)
			{
				this.IsValidConnectionStatus = valid;
				this.OnPropertyChanged(nameof(this.IsValidConnectionStatus));
			}
			if (this.ConnectionStatusText != msg)
			{
				this.ConnectionStatusText = msg;
				this.OnPropertyChanged(nameof(this.ConnectionStatusText));
			}
		}

		/// <summary>
		/// requests private key password until it is correct
		/// </summary>
		private async Task<bool> TestCertificatePasswordAndRequest()
		{
			while (true)
			{
				// request for password
				var password = await _showPasswordDialogFunc(this.SelectedCertificate.GetKeyStoreDescription());
				// on user cancel
				if (password == null)
				{
					this.StopAliveLoop();
					// Cancelling the dialog throws the Canceled type, which SignAsync catches
					// without reporting it as an error.
					throw new UserFriendlyCryptographicException(
						UserFriendlyCryptographicException.UserFriendlyMessageType.Canceled, default(CryptographicException));
				}
				try
				{
					// test password on certificate
					this.SelectedCertificate.PrivateKey.SetPassword(password);
					return true;
				}
				catch (UserFriendlyCryptographicException)
				{
					// loop again
					await _showErrorMessageBox(Properties.Resources.BadPassword);
				}
				catch (NotSupportedException ex)
				{
					this.OnErrorOccurred(ex);
					this.SelectedCertificate.MarkInvalid(string.Concat(Properties.Resources.UnsupportedEncAlgInFile,
						": ", ex.Message));
					this.ValidateSelectedCertificate();
					return false;
				}
				catch (Exception ex)
				{
					this.OnErrorOccurred(ex);
					this.SelectedCertificate.MarkInvalid(string.Concat(Properties.Resources.KeyInFileDecryptionError,
						": ", ex.Message));
					this.ValidateSelectedCertificate();
					return false;
				}
			}
		}

		/// <summary>
		/// requests server credentials as soon as dialog is available
		/// </summary>
		private async Task<NetworkCredential> RequestCredentials()
		{
			// The client may ask for credentials while connecting in the constructor, before
			// SetUserInteractiveAction has been called, so this polls every 100 ms until the
			// dialog exists.
			while (_showCredentialsDialogFunc == null)
			{
				await Task.Delay(100);
			}
			return await _showCredentialsDialogFunc();
		}

		/// <summary>
		/// loads current contents of requests that should be signed
		/// </summary>
		private async Task<bool> LoadContentsToSign()
		{
			// Only requests whose content did not come with the session are fetched; false,
			// meaning one is missing from the server reply, makes SignAsync send no signature.
			var requests = _session.SignatureRequests.Where(r => !r.Content.HasContent).ToArray();
			if (requests.Length == 0)
			{
				return true;
			}

			var contents = await _service.GetContents(
				new SignatureSessionResponse(this.ActiveSessionId, this.SelectedCertificate.Certificate));
			foreach (var request in requests)
			{
				// SingleOrDefault throws if the server returns the same id more than once.
				var content = contents.SingleOrDefault(r => r.Id == request.Id);
				if (content == null)
				{
					return false;
				}
				request.Content = content.Content;
			}
			return true;
		}
	}
}
