/// <summary>
/// Builds the GSSAPI authentication requests of a session. The server authenticates users by
/// password and public key only, so its sessions get none (null).
/// </summary>
internal class AuthRequestBuilder
{
}
