/// <summary>
/// The magic that opens a CNG elliptic curve key blob (BCRYPT_ECCKEY_BLOB), as its four bytes read
/// in order: "ECS" and "ECK" take a size digit in the low byte for the NIST curves (ECS1..ECS6 for
/// ECDSA, ECK1..ECK6 for ECDH P-256, P-384 and P-521), "ECDP"/"ECDV" and "ECKP"/"ECKV" are the
/// generic ECDSA and ECDH blobs of the named curves. The web part holds the same values as
/// AsnTagValue.
/// </summary>
internal enum CurveKind
{
	None = 0,
	NistA = 1162040064,
	NistB = 1162038016,
	BrainpoolA = 1162036304,
	BrainpoolABlob = 1162036310,
	BrainpoolB = 1162038096,
	BrainpoolBBlob = 1162038102,
	BrainpoolAAlias = 1162036224,
	BrainpoolBAlias = 4539211,
}
