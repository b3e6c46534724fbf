namespace ICSharpCode.SharpZipLib.Zip {
	/// <summary>
	/// General algorithm used for encryption.
	/// </summary>
	public enum EncryptionAlgorithm {
		/// <summary>
		/// No encryption has been used.
		/// </summary>
		None = 0,
		/// <summary>
		/// The Pkzip algorithm is used.  This offers little security by todays standards.
		/// </summary>
		PkzipClassic = 1,
		/// <summary>
		/// Standard Data Encryption Standard (aka DES).
		/// </summary>
		Des = 0x6601,
		/// <summary>
		/// RC2 is a 64 bit symmetric block cipher.
		/// </summary>
		RC2 = 0x6602,
		/// <summary>
		/// Triple DES uses (encrypt-decrypt-encrypt) on the same data block, with either 2 or 3 different keys.
		/// </summary>
		TripleDes168 = 0x6603,
		/// <summary>
		/// Triple DES uses (encrypt-decrypt-encrypt) on the same data block, with either 2 or 3 different keys.
		/// </summary>
		TripleDes112 = 0x6609,
		/// <summary>
		/// AES Advanced Encryption Standard (aka Rijndael).  This is an industry standard, 128 bit block cipher.
		/// </summary>
		Aes128 = 0x660E,
		/// <summary>
		/// AES Advanced Encryption Standard (aka Rijndael).  This is an industry standard, 192 bit block cipher.
		/// </summary>
		Aes192 = 0x660F,
		/// <summary>
		/// AES Advanced Encryption Standard (aka Rijndael).  This is an industry standard, 256 bit block cipher.
		/// </summary>
		Aes256 = 0x6610,
		/// <summary>
		/// RC2 is a 64 bit symmetric block cipher that was developed by RSA Data Security, Inc.
		/// </summary>
		RC2Corrected = 0x6702,
		/// <summary>
		/// Blowfish is a variable length key, 64 bit block cipher.
		/// </summary>
		Blowfish = 0x6720,
		/// <summary>
		/// Twofish is a 128 bit block cipher.
		/// </summary>
		Twofish = 0x6721,
		/// <summary>
		/// RC4 is a stream cipher with a variable key length.
		/// </summary>
		RC4 = 0x6801,
		/// <summary>
		/// An unknown algorithm is used.
		/// </summary>
		Unknown = 0xffff,
	}
}
