using System;
using System.Collections.Generic;
using System.IO;
using CyriRio.WebSigner.Client.Certificates;
using CyriRio.WebSigner.Client.Pkcs11;
using CertificateAdapters;
using Configuration;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Pkcs11Loading;

namespace Pkcs11Keys
{
    /// <summary>
    /// certificate store which lists the certificate objects on the tokens of the PKCS#11
    /// libraries in the settings
    /// <see cref="Pkcs11CertificateKey"/> for more info
    /// </summary>
    internal class Pkcs11CertificateStore : ICertificateStore
    {
        private static readonly Pkcs11InteropFactories Factories = new Pkcs11InteropFactories();

        public ICertificate[] GetCertificates()
        {
            var certificates = new List<ICertificate>();

            foreach (var path in ClientSettings.GetInstance().Pkcs11Libraries)
            {
                // A library that no longer loads is skipped, so the other libraries are still
                // listed.
                if (!Pkcs11LibraryLocator.TryCreate(new Pkcs11LibraryName(new FileInfo(path)), out var locator, out var error))
                {
                    Console.WriteLine("PKCS#11 library " + path + " skipped: " + error.Message);
                    continue;
                }

                // The library and the sessions opened for listing are closed here; each key opens
                // its own session when it is used.
                using (var pkcs11 = locator.CreatePkcs11())
                {
                    foreach (var slot in pkcs11.GetSlotList(SlotsType.WithTokenPresent))
                    {
                        // A token that cannot be read (for example one not initialized yet) is
                        // skipped like a library that does not load.
                        try
                        {
                            var tokenLabel = slot.GetTokenInfo().Label;

                            using (var session = slot.OpenSession(SessionType.ReadOnly))
                            {
                                var certificateObjects = session.FindAllObjects(new List<IObjectAttribute>()
                                {
                                    Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE)
                                });

                                foreach (var certificateObject in certificateObjects)
                                {
                                    certificates.Add(new ProviderCertificate(new Pkcs11CertificateKey(locator, session, certificateObject, tokenLabel)));
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("PKCS#11 slot " + slot.SlotId + " of " + path + " skipped: " + ex.Message);
                        }
                    }
                }
            }

            return certificates.ToArray();
        }
    }
}
