/*
 * Checks a license's signature and terms against the assembly that loads it. Verify first rejects
 * a missing signature or licensed-assembly name. CheckDependancy then compares the assembly's
 * name, culture and public key token, and then its expiry or version. Only after that does
 * VerifyKey check an RSA SHA1 PKCS#1 signature over the license's serialized values, using the key
 * taken from the assembly's own strong-name public key.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using CyriRio.WebSigner.BuildInfo;
using Licensing;

namespace SignatureChecking
{
    internal class SignatureVerifier
    {
        /// <summary>
        /// Every failure returns false with a reason in message. Because the key comes from the
        /// calling assembly, a license verifies only when signed with the private key matching that
        /// assembly's strong-name key.
        /// </summary>
        public bool Verify(Assembly asm, LicenseReader info, string sig, out string message)
        {

            byte[] data = null;
            byte[] key = null;

            if (string.IsNullOrEmpty(sig))
            {
                message = "Expected license data";
                return false;
            }

            if (info == null || string.IsNullOrEmpty(info.LicensedAssembly))
            {
                message = "Expected license data";
                return false;
            }

            // The signed bytes are the parsed values written as key="value"; pairs, sorted by key
            // and without the signature element, so element order in the license file does not
            // change them.
            data = info.SerializeToBytes();

            key = GetPublicKey(asm.GetName());

            // Term checks run before the signature check, so a name, token or expiry mismatch is
            // reported before any cryptography runs.
            if (!CheckDependancy(asm, info, out message))
                return false;

            return VerifyKey(data, key, sig, out message);
        }

        private static bool VerifyKey(byte[] data, byte[] key, string sig, out string message)
        {

            message = null;

            byte[] signature = Convert.FromBase64String(sig);

            try
            {
                // ParseKey builds a new RSA instance that the using block disposes; any exception
                // from parsing the key or verifying turns into a false result carrying its
                // message.
                using (var provider = SignatureVerifier.ParseKey(key))
                {
                    var valid = provider.VerifyData(data, signature, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);

                    if (!valid)
                    {
                        message = "Signature validation failed";
                    }

                    return valid;
                }
            }
            catch (Exception exc)
            {
                message = "exception verifying signature " + exc.Message;
                return false;
            }
        }

        private static bool CheckDependancy(Assembly asm, LicenseReader info, out string message)
        {
            message = null;

            var signerAsm = asm.GetName();

            // LicensedAssembly is parsed as an assembly display name, so one string carries the
            // required name, culture, version and public key token.
            var funcAsm = new AssemblyName(info.LicensedAssembly);

            if (signerAsm.Name != funcAsm.Name)
            {
                message = $"Assembly '{signerAsm.Name}' does not match required assembly name '{funcAsm.Name}', cannot use this authentication file.";
                return false;
            }

            var cultureSigner = signerAsm.CultureInfo;

            // A null signer culture skips this check.
            if (cultureSigner != null && !cultureSigner.Equals(funcAsm.CultureInfo))
            {
                message = $"Assembly '{signerAsm.CultureInfo}' culture does not match required culture '{funcAsm.CultureInfo}', cannot use this authentication file.";
                return false;
            }

            // Comparing the Base64 text compares the token bytes in order.
            if (Convert.ToBase64String(signerAsm.GetPublicKeyToken()) != Convert.ToBase64String(funcAsm.GetPublicKeyToken()))
            {
                message = $"Assembly '{BitConverter.ToString(signerAsm.GetPublicKeyToken()).Replace("-", "")}' public key token does not match required '{BitConverter.ToString(funcAsm.GetPublicKeyToken()).Replace("-", "")}'.";
                return false;
            }

            // Trial expiry is compared with today's UTC date, so the expiry day itself still
            // passes.
            if (info.TrialExpiry.HasValue && info.TrialExpiry.Value < DateTime.UtcNow.Date)
            {
                message = $"Trial expired on {info.TrialExpiry.Value.ToShortDateString()}.";
                return false;
            }

            // With a subscription expiry, the build date decides and the version check below is
            // skipped: a build dated on or before the expiry passes whatever its version.
            if (info.SubscriptionExpiry.HasValue)
            {
                var buildDate = GetAssemblyDate(asm);

                if (buildDate > info.SubscriptionExpiry.Value)
                {
                    message = $"Subscription expired on {info.SubscriptionExpiry.Value.ToShortDateString()}, valid until {info.SubscriptionExpiry.Value.ToShortDateString()}";
                    return false;
                }

                return true;
            }


            var procVersion = funcAsm.Version;

            var versionAllowed = signerAsm.Version <= procVersion;

            if (!versionAllowed)
            {
                message = $"{procVersion} is later than available version {signerAsm.Version}.";
            }

            return versionAllowed;
        }

        private static byte[] GetPublicKey(AssemblyName name)
        {
            var publicKey = name.GetPublicKey();

            // First 12 bytes are header stuff - don't need it
            int pkLength = publicKey.Length - 12;
            var pk = new byte[pkLength];
            Buffer.BlockCopy(publicKey, 12, pk, 0, pkLength);
            return pk;
        }

        private static DateTime GetAssemblyDate(Assembly assembly)
        {
            // The latest BuildDateAttribute value wins; with none, today's UTC date is used, so
            // the subscription check then compares the expiry with today.
            var buildDate = DateTime.MinValue;

            var attributes = assembly.GetCustomAttributes(typeof(BuildDateAttribute), false);

            for (var i = 0; i < attributes.Length; i++)
            {
                var tstamp = (BuildDateAttribute)attributes[i];

                if (tstamp.GetBuildDate() > buildDate)
                    buildDate = tstamp.GetBuildDate();
            }

            if (buildDate == DateTime.MinValue) // return current date if not found
            {
                return DateTime.UtcNow.Date;
            }

            return buildDate;
        }

        internal static RSA ParseKey(byte[] pk)
        {
            // The caller owns the returned RSA object and must dispose it.
            RSA rsa = RSA.Create();
            var rsaPKey = ParseKeyParams(pk);
            rsa.ImportParameters(rsaPKey);
            return rsa;
        }

        private static RSAParameters ParseKeyParams(byte[] encodedKey)
        {
            // Works on the key with its 12-byte header already removed: 4 exponent bytes start at
            // offset 16 and the 128-byte modulus follows at offset 20.
            RSAParameters parameters = new RSAParameters();

            // Set public key length, exponentLength and modulusLength
            const int publicKeyLength = 128;
            const int exponentLength = 4;
            int modulusLength = publicKeyLength;

            // set the exponent from the array
            var exponentExtraIndex = 4;
            var offset = 12 + exponentExtraIndex;
            parameters.Exponent = GetByteArray(encodedKey, offset, exponentLength);

            // set the modulus from the array
            offset = offset + exponentLength;
            parameters.Modulus = GetByteArray(encodedKey, offset, modulusLength);

            return parameters;
        }
        private static byte[] GetByteArray(byte[] encodedKey, int offset, int length)
        {
            byte[] exponent;

            exponent = new byte[length];

            Array.Copy(encodedKey, offset, exponent, 0, length);

            // Each slice is reversed because the key stores it least significant byte first, while
            // RSAParameters expects most significant byte first.
            Array.Reverse(exponent);
            return exponent;
        }
    }
}
