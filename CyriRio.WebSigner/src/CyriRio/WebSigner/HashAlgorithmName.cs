using System.Security.Cryptography;

namespace CyriRio.WebSigner
{
	/// <summary>
	/// Contains the names of hash algorithms that are supported by all WebSigner implementations.
	/// </summary>
	public struct HashAlgorithmName
	{
		/// <summary>
		/// Kept alongside the name so callers can pass it straight to platform cryptography APIs
		/// without building it again on each use.
		/// </summary>
		private readonly System.Security.Cryptography.HashAlgorithmName _netCoreHashAlgorithmName;

		/// <summary>
		/// Null only for a default-constructed struct, since the constructor assigns it; the
		/// members below treat null as a valid state.
		/// </summary>
		private readonly string _name;
		
		/// <summary>
		/// Gets the <see cref="System.Security.Cryptography.HashAlgorithmName"/> instance corresponding to the current <see cref="HashAlgorithmName"/> instance.
		/// </summary>
		public System.Security.Cryptography.HashAlgorithmName NetCoreHashAlgorithmName => this._netCoreHashAlgorithmName;

		/// <summary>
		/// Gets a <see cref="HashAlgorithmName"/> that represents the SHA-1 hash algorithm.
		/// </summary>
		public static HashAlgorithmName SHA1 => new HashAlgorithmName("SHA1");

		/// <summary>
		/// Gets a <see cref="HashAlgorithmName"/> that represents the SHA-256 hash algorithm.
		/// </summary>
		public static HashAlgorithmName SHA256 => new HashAlgorithmName("SHA256");

		/// <summary>
		/// Gets a <see cref="HashAlgorithmName"/> that represents the SHA-384 hash algorithm.
		/// </summary>
		public static HashAlgorithmName SHA384 => new HashAlgorithmName("SHA384");

		/// <summary>
		/// Gets a <see cref="HashAlgorithmName"/> that represents the SHA-512 hash algorithm.
		/// </summary>
		public static HashAlgorithmName SHA512 => new HashAlgorithmName("SHA512");
		
		/// <summary>
		/// Gets the name of the hash algorithm.
		/// </summary>
		public string Name => this._name;
		
		/// <summary>
		/// Initializes a <see cref="HashAlgorithmName"/> instance using the specified hash algorithm name.
		/// </summary>
		/// <param name="name">The name of the hash algorithm.</param>
		public HashAlgorithmName(string name)
		{
			// The name is stored as given, with no validation or case folding, so "sha256" and
			// "SHA256" are different values and compare unequal.
			this._name = name;
			// Built from the property rather than the parameter, which is the same value here
			// because the field was assigned on the line above.
			this._netCoreHashAlgorithmName = new System.Security.Cryptography.HashAlgorithmName(name: this.Name);
		}
		
		/// <summary>
		/// Gets a value indicating whether two <see cref="HashAlgorithmName"/> instances are equal.
		/// </summary>
		/// <param name="left">The first instance of <see cref="HashAlgorithmName"/> to compare.</param>
		/// <param name="right">The second instance of <see cref="HashAlgorithmName"/> to compare.</param>
		/// <returns><c>true</c> if the two instances have the same value for <see cref="Name"/>; otherwise, <c>false</c>.</returns>
		public static bool operator ==(HashAlgorithmName left, HashAlgorithmName right)
		{
			// Equality is decided by the name alone; the wrapped platform value is never compared,
			// so the two cannot disagree as long as both are built from the same name.
			return left.Equals(right);
		}
		
		/// <summary>
		/// Gets a value indicating whether two <see cref="HashAlgorithmName"/> instances are not equal.
		/// </summary>
		/// <param name="left">The first instance of <see cref="HashAlgorithmName"/> to compare.</param>
		/// <param name="right">The second instance of <see cref="HashAlgorithmName"/> to compare.</param>
		/// <returns><c>false</c> if the two instances have the same value for <see cref="Name"/>; otherwise, <c>true</c>.</returns>
		public static bool operator !=(HashAlgorithmName left, HashAlgorithmName right)
		{
			// Defined through == so the two operators cannot drift apart.
			return !(left == right);
		}

		/// <summary>
		/// Returns the name of the hash algorithm.
		/// </summary>
		/// <returns>A string that contains the name of the hash algorithm, if the current instance is valid;
		/// otherwise, an empty string instead of <c>null</c>.</returns>
		public override string ToString() => this._name ?? string.Empty;

		/// <summary>
		/// Specifies whether the given <see cref="object"/> instance is considered equal to the current <see cref="HashAlgorithmName"/> instance.
		/// </summary>
		/// <param name="obj">The object to compare with the current instance. This parameter can be <c>null</c>.</param>
		/// <returns><c>true</c> if <paramref name="obj"/> is an instance of <see cref="HashAlgorithmName"/> and its <see cref="HashAlgorithmName.Name"/>
		/// is equal to <see cref="HashAlgorithmName.Name"/>; <c>false</c> otherwise.</returns>
		public override bool Equals(object obj)
		{
			// Boxed instances of other types, and null, fall through to false instead of throwing.
			return obj is HashAlgorithmName other && this.Equals(other);
		}

		/// <summary>
		/// Specifies whether the given <see cref="HashAlgorithmName"/> instance is considered equal to the current instance.
		/// </summary>
		/// <param name="other">A <see cref="HashAlgorithmName"/> that will be used to compare.</param>
		/// <returns><c>true</c> if <see cref="HashAlgorithmName.Name"/> of both instances is equal; <c>false</c> otherwise.</returns>
		public bool Equals(HashAlgorithmName other)
		{
			// Ordinal and case-sensitive; two default instances (both names null) are equal to
			// each other.
			return string.Equals(_name, other._name);
		}

		/// <summary>
		/// Returns the hash code for this <see cref="HashAlgorithmName"/>.
		/// </summary>
		/// <returns>A signed 32-bit integer hash code calculated using the name of the hash algorithm as basis, if the name
		/// is not <c>null</c>; 0 otherwise.</returns>
		public override int GetHashCode()
		{
			// A default instance has a null name, so this keeps GetHashCode from throwing and
			// stays consistent with Equals treating two null names as equal.
			if (_name == null) return 0;

			return _name.GetHashCode();
		}
	}
}
