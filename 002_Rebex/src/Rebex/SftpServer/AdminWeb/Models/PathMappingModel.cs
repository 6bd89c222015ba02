/*
 * Carries two settable strings, a virtual and a physical path, with no validation.
 */
namespace Rebex.SftpServer.AdminWeb.Models
{
    public class PathMappingModel
    {
        public string VirtualPath { get; set; }

        public string PhysicalPath { get; set; }
    }
}
