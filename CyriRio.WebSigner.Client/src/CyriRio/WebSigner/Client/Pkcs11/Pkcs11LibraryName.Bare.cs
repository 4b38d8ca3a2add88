namespace CyriRio.WebSigner.Client.Pkcs11
{
    public sealed partial class Pkcs11LibraryName
    {
        /// <summary>
        /// A library known by its file name alone, looked for in the search folders.
        /// </summary>
        public Pkcs11LibraryName(string libName)
        {
            _libName = libName;
        }
    }
}
