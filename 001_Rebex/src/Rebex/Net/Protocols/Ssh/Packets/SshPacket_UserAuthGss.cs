namespace Rebex.Net.Protocols.Ssh.Packets
{
}
