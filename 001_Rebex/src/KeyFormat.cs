/// <summary>
/// Formats of a saved private key: Pem and Der are PKCS#8 (text and binary), OpenSsh is the
/// "openssh-key-v1" format that OpenSSH writes, Putty is PuTTY's .ppk.
/// </summary>
public enum KeyFormat
{
	Pem = 1,
	Der = 2,
	OpenSsh = 3,
	Putty = 4,
}
