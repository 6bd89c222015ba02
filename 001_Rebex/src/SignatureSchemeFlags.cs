using System;

/// <summary>
/// A set of signature schemes, one bit a scheme.
/// </summary>
[Flags]
internal enum SignatureSchemeFlags : long
{
	None = 0,
	RsaPkcs1Sha256 = 0x1,
	RsaPkcs1Sha384 = 0x2,
	RsaPkcs1Sha512 = 0x4,
	EcdsaSecp256r1Sha256 = 0x8,
	EcdsaSecp384r1Sha384 = 0x10,
	EcdsaSecp521r1Sha512 = 0x20,
	RsaPssRsaeSha256 = 0x40,
	RsaPssRsaeSha384 = 0x80,
	RsaPssRsaeSha512 = 0x100,
	RsaPssPssSha256 = 0x200,
	RsaPssPssSha384 = 0x400,
	RsaPssPssSha512 = 0x800,
	Ed25519 = 0x1000,
	RsaPkcs1Sha1 = 0x2000,
	EcdsaSha1 = 0x4000,
}
