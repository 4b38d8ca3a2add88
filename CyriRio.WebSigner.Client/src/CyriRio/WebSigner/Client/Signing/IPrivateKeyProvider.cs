/*
 * GetPrivateKey takes no password, so a required password is passed through
 * IPrivateKey.SetPassword.
 */
namespace CyriRio.WebSigner.Client.Signing
{
    public interface IPrivateKeyProvider
    {
        bool PrivateKeyPasswordRequired { get; }
        string PrivateKeyStoreDescription { get; }
        IPrivateKey GetPrivateKey();
    }
}
