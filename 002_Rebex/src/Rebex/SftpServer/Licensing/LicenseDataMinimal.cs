/*
 * License data without any text: FullDescription always returns null.
 */
namespace Rebex.SftpServer.Licensing
{
    internal sealed class LicenseDataMinimal : LicenseData
    {
        public override string FullDescription()
        {
            return null;
        }
    }
}
