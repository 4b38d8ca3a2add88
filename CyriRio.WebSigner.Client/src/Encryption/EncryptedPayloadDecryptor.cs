using CyriRio.WebSigner.Client;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SignerHashAlgorithmName = CyriRio.WebSigner.HashAlgorithmName;

namespace Encryption
{
	/// <summary>Uses cryptography API's to decrypt data.</summary>
	internal class EncryptedPayloadDecryptor
	{
		/// <summary>
		/// Pairs of string identifiers: the accepted algorithm name and the name it maps to.
		/// </summary>
		private static readonly int[,] AlgorithmNameIds =
		{
			{ 5818, 6562 },
			{ 5866, 6588 },
			{ 5914, 6614 },
			{ 5962, 6640 },
			{ 6010, 6666 },
			{ 6060, 6692 },
			{ 6110, 6718 },
			{ 6160, 6744 },
			{ 6210, 6770 },
			{ 6260, 6796 },
			{ 6310, 6822 },
			{ 6360, 6848 },
			{ 6410, 6874 },
			{ 6438, 6892 },
			{ 6466, 6910 },
			{ 6494, 6928 },
			{ 6522, 6946 },
		};

		/// <summary>
		/// Decrypts the specified data.
		/// </summary>
		/// <param name="encryptedData">Encrypted and encapsulated data.</param>
		/// <param name="passPhrase">Password used to encrypt the data.</param>
		/// <returns>Bytes of decrypted data.</returns>
		public byte[] DecryptPayload(string encryptedData, string passPhrase)
		{
			int headerStart = encryptedData.IndexOf(LookupString(5448), StringComparison.OrdinalIgnoreCase);
			int encryptedHeaderLength = headerStart == -1 ? -1 : encryptedData.IndexOf('\n', headerStart);
			if (encryptedHeaderLength == -1)
			{
				throw new CryptographicException(LookupString(5470));
			}
			string[] parameters = encryptedData.Substring(headerStart + LookupString(5448).Length + 1, encryptedHeaderLength - headerStart - LookupString(5448).Length - 1).Split(',', StringSplitOptions.None);
			if (parameters.Length != 2)
			{
				throw new CryptographicException(LookupString(5470));
			}
			string hexText = parameters[1].Trim();
			encryptedData = encryptedData.Substring(encryptedHeaderLength, encryptedData.Length - encryptedHeaderLength - 1).Replace(LookupString(5522), string.Empty).Replace(LookupString(5528), string.Empty).Trim();
			if (string.IsNullOrEmpty(encryptedData))
			{
				throw new CryptographicException(LookupString(5470));
			}
			byte[] iv = Enumerable.Range(0, hexText.Length)
				.Where(i => i % 2 == 0)
				.Select(i => Convert.ToByte(hexText.Substring(i, 2), 16))
				.ToArray();
			byte[] salt = iv;
			return Decrypt(Convert.FromBase64String(encryptedData), passPhrase, parameters[0].Trim(), iv, salt, null, 0, null);
		}

		/// <summary>
		/// Decrypts the specified data.
		/// </summary>
		/// <param name="encrypted">Encrypted data.</param>
		/// <param name="passPhrase">Password used to decrypt the data.</param>
		/// <param name="encryptionAlgorithm">Encryption parameter obtained by parsing encapsulated message.</param>
		/// <param name="iv">IV parameter parsed from the encapsulated message; when null it is taken from the derived bytes.</param>
		/// <param name="saltValue">The salt value.</param>
		/// <param name="keyDerivation">Key derivation method to be used.</param>
		/// <param name="passwordIterations">Iterations of the key derivation.</param>
		/// <param name="hashAlgorithm">Hash algorithm to be used.</param>
		/// <returns>Decrypted binary data.</returns>
		public byte[] Decrypt(byte[] encrypted, string passPhrase, string encryptionAlgorithm, byte[] iv, byte[] saltValue, string keyDerivation = null, int passwordIterations = 0, string hashAlgorithm = null)
		{
			string transformationName;
			CipherMode mode;
			ParseEncryptionParameters(encryptionAlgorithm, out transformationName, out mode);
			SymmetricAlgorithm cryptoAlgorithm = CreateAlgorithm(transformationName, ref saltValue);
			cryptoAlgorithm.KeySize = GetKeySize(transformationName);
			cryptoAlgorithm.Mode = mode;
			cryptoAlgorithm.Padding = GetPaddingMode(mode);
			byte[] passwordBytes = DeriveKeyBytes(passPhrase, cryptoAlgorithm.KeySize, saltValue, keyDerivation, passwordIterations, hashAlgorithm);
			byte[] keyBytes;
			if (iv != null)
			{
				keyBytes = passwordBytes;
			}
			else
			{
				int keyLength = passwordBytes.Length - 8;
				iv = new byte[8];
				Buffer.BlockCopy(passwordBytes, keyLength, iv, 0, iv.Length);
				keyBytes = new byte[keyLength];
				Buffer.BlockCopy(passwordBytes, 0, keyBytes, 0, keyLength);
			}
			cryptoAlgorithm.IV = iv;
			cryptoAlgorithm.Key = keyBytes;
			ICryptoTransform decryptor = cryptoAlgorithm.CreateDecryptor();
			try
			{
				using (var decrypt = new MemoryStream(encrypted))
				using (var reader = new CryptoStream(decrypt, decryptor, CryptoStreamMode.Read))
				using (var decryptedWriteStream = new MemoryStream())
				{
					byte[] buffer = new byte[cryptoAlgorithm.KeySize / 8];
					int readCount;
					while ((readCount = reader.Read(buffer, 0, buffer.Length)) > 0)
					{
						decryptedWriteStream.Write(buffer, 0, readCount);
					}
					return decryptedWriteStream.ToArray();
				}
			}
			catch (CryptographicException ex)
			{
				throw new UserFriendlyCryptographicException(UserFriendlyCryptographicException.UserFriendlyMessageType.DecryptionFailed, ex);
			}
		}

		/// <summary>
		/// Extracts encryption algorithm and cipher mode from encapsulated encryption parameters.
		/// </summary>
		/// <param name="parameters">The encryption parameters.</param>
		/// <param name="encryption">The encryption type.</param>
		/// <param name="mode">Cipher mode.</param>
		private static void ParseEncryptionParameters(string parameters, out string encryption, out CipherMode mode)
		{
			encryption = parameters;
			mode = CipherMode.ECB;
			if (parameters == LookupString(5534) || parameters == LookupString(5552))
			{
				return;
			}
			// the mode is the last part: the cipher's name may hold hyphens of its own (a key size)
			int separator = parameters.LastIndexOf('-');
			if (separator < 0)
			{
				return;
			}
			encryption = parameters.Substring(0, separator);
			if (!Enum.TryParse(parameters.Substring(separator + 1), out mode))
			{
				throw new NotSupportedException(string.Format(LookupString(5572), parameters.Substring(separator + 1)));
			}
		}

		/// <summary>
		/// Gets the padding mode used for specific cipher mode.
		/// </summary>
		/// <param name="mode">Cipher mode to get the padding for.</param>
		/// <returns>Appropriate padding mode value.</returns>
		private static PaddingMode GetPaddingMode(CipherMode mode)
		{
			switch (mode)
			{
				case CipherMode.CBC:
				case CipherMode.ECB:
					return PaddingMode.PKCS7;
				case CipherMode.OFB:
				case CipherMode.CFB:
					return PaddingMode.None;
				default:
					throw new NotSupportedException(string.Format(LookupString(5572), mode));
			}
		}

		/// <summary>
		/// Gets the cryptography API object based on name of transformation required.
		/// </summary>
		/// <param name="transformationName">The name of transformation.</param>
		/// <param name="saltValue">Salt that is shortened to eight bytes for AES.</param>
		/// <returns>An instance of <seealso cref="SymmetricAlgorithm"/>.</returns>
		private static SymmetricAlgorithm CreateAlgorithm(string transformationName, ref byte[] saltValue)
		{
			if (transformationName == LookupString(5534) || transformationName == LookupString(5552))
			{
				return TripleDES.Create();
			}
			if (transformationName == LookupString(5646) || transformationName == LookupString(5664) || transformationName == LookupString(5682))
			{
				if (saltValue.Length > 8)
				{
					byte[] originalSalt = saltValue;
					saltValue = new byte[8];
					Buffer.BlockCopy(originalSalt, 0, saltValue, 0, saltValue.Length);
				}
				return Aes.Create();
			}
			if (transformationName == LookupString(5700))
			{
				return DES.Create();
			}
			if (transformationName == LookupString(5710) || transformationName == LookupString(5720) || transformationName == LookupString(5736))
			{
				return RC2.Create();
			}
			throw new NotSupportedException(LookupString(5752) + transformationName);
		}

		/// <summary>
		/// Gets the key size in bits for the named transformation.
		/// </summary>
		/// <param name="transformationName">The name of transformation.</param>
		/// <returns>Key size in bits.</returns>
		private static int GetKeySize(string transformationName)
		{
			if (transformationName == LookupString(5534))
			{
				return 128;
			}
			if (transformationName == LookupString(5552))
			{
				return 192;
			}
			if (transformationName == LookupString(5646))
			{
				return 128;
			}
			if (transformationName == LookupString(5664))
			{
				return 192;
			}
			if (transformationName == LookupString(5682))
			{
				return 256;
			}
			if (transformationName == LookupString(5700))
			{
				return 64;
			}
			if (transformationName == LookupString(5710))
			{
				return 128;
			}
			if (transformationName == LookupString(5720))
			{
				return 40;
			}
			if (transformationName == LookupString(5736))
			{
				return 64;
			}
			if (transformationName == LookupString(5810))
			{
				return 128;
			}
			throw new NotSupportedException(LookupString(5752) + transformationName);
		}

		/// <summary>
		/// Maps an encapsulated algorithm name to the name used by the signer.
		/// </summary>
		/// <param name="name">Encapsulated algorithm name.</param>
		/// <returns>The mapped algorithm name.</returns>
		internal static string MapAlgorithmName(string name)
		{
			string trimmedName = name.Trim();
			for (int i = 0; i < AlgorithmNameIds.GetLength(0); i++)
			{
				if (trimmedName == LookupString(AlgorithmNameIds[i, 0]))
				{
					return LookupString(AlgorithmNameIds[i, 1]);
				}
			}
			throw new NotSupportedException(LookupString(6974) + name);
		}

		/// <summary>
		/// Returns the hash algorithm based on the encapsulated digest method.
		/// </summary>
		/// <param name="digestMethod">Algorithm name.</param>
		/// <returns>Hash algorithm name of the signer.</returns>
		private static SignerHashAlgorithmName ParseHashAlgorithm(string digestMethod)
		{
			if (string.IsNullOrEmpty(digestMethod))
			{
				return SignerHashAlgorithmName.SHA1;
			}
			if (digestMethod == LookupString(7054))
			{
				return SignerHashAlgorithmName.SHA1;
			}
			if (digestMethod == LookupString(7094))
			{
				return SignerHashAlgorithmName.SHA256;
			}
			if (digestMethod == LookupString(7134))
			{
				return SignerHashAlgorithmName.SHA384;
			}
			if (digestMethod == LookupString(7176))
			{
				return SignerHashAlgorithmName.SHA512;
			}
			throw new NotSupportedException(LookupString(7218) + digestMethod);
		}

		/// <summary>
		/// Creates key bytes from the password in such a way that it matches what is provided for the encryption.
		/// </summary>
		/// <param name="passPhrase">Phrase used for the encryption.</param>
		/// <param name="keyBits">Key size in bits.</param>
		/// <param name="saltValue">The salt value.</param>
		/// <param name="keyDerivation">Key derivation method; with no iterations the MD5 based derivation is used.</param>
		/// <param name="passwordIterations">Iterations of the key derivation.</param>
		/// <param name="hashAlgorithm">Hash algorithm for the PBKDF2 derivation.</param>
		/// <returns>Derived key bytes.</returns>
		private static byte[] DeriveKeyBytes(string passPhrase, int keyBits, byte[] saltValue, string keyDerivation, int passwordIterations, string hashAlgorithm)
		{
			int remaining = keyBits / 8;
			if (passwordIterations > 0 && keyDerivation != null)
			{
				if (keyDerivation == LookupString(7294))
				{
					SignerHashAlgorithmName hashName = ParseHashAlgorithm(hashAlgorithm);
					return new Rfc2898DeriveBytes(Encoding.ASCII.GetBytes(passPhrase), saltValue, passwordIterations, new HashAlgorithmName(hashName.Name)).GetBytes(remaining);
				}
				PasswordDeriveBytes derivedPass = new PasswordDeriveBytes(Encoding.ASCII.GetBytes(passPhrase), saltValue);
				derivedPass.IterationCount = passwordIterations;
				derivedPass.HashName = LookupString(7340);
				return derivedPass.GetBytes(remaining + 8);
			}
			byte[] passwordBytes = Encoding.ASCII.GetBytes(passPhrase);
			MD5 md5 = MD5.Create();
			byte[] keyBytes = new byte[remaining];
			int offset = 0;
			while (true)
			{
				md5.TransformBlock(passwordBytes, 0, passwordBytes.Length, passwordBytes, 0);
				md5.TransformFinalBlock(saltValue, 0, saltValue.Length);
				byte[] hash = md5.Hash;
				int count = remaining > hash.Length ? hash.Length : remaining;
				Buffer.BlockCopy(hash, 0, keyBytes, offset, count);
				offset += count;
				remaining -= count;
				if (remaining == 0)
				{
					return keyBytes;
				}
				md5 = MD5.Create();
				md5.TransformBlock(hash, 0, hash.Length, hash, 0);
			}
		}

		internal static string LookupString(int id)
		{
			return Bootstrap2.ResourceStrings.cis(id);
		}
	}
}
