/*
 * Converts the SSH tunnelling configuration section between its YAML form and an editable model
 * that holds an enable flag and a list of listening bindings. The section-level FromYaml and
 * ToYaml hand each binding to the nested BindingSectionModel's own conversion methods, so a round
 * trip passes through both levels.
 */
using System;
using System.Net;
using System.Text.Json.Serialization;
using Rebex.SftpServer.Config.YamlConfig;
namespace Rebex.SftpServer.AdminWeb.Models.Configuration
{
    public class SshTunnellingSectionModel
    {
        private bool enabled;
        /// <summary>
        /// Starts as an empty array, so a newly built model can be enumerated without a null check.
        /// </summary>
        private SshTunnellingSectionModel.BindingSectionModel[] bindings = Array.Empty<SshTunnellingSectionModel.BindingSectionModel>();
        public bool Enabled{get=>enabled;set=>enabled=value;}
        public SshTunnellingSectionModel.BindingSectionModel[] Bindings{get=>bindings;set=>bindings=value;}
        /// <summary>
        /// Rejects a null section and maps the bindings one by one through
        /// BindingSectionModel.FromYaml, using SelectOrEmpty.
        /// </summary>
        public static SshTunnellingSectionModel FromYaml(SshTunnellingSectionYaml yaml)
        {
            if (yaml == null)throw new ArgumentNullException(nameof(yaml));
            return new SshTunnellingSectionModel
            {
                Enabled = yaml.Enabled,
                Bindings = ArrayExtensions.SelectOrEmpty<SshTunnellingSectionYaml.BindingSectionYaml, SshTunnellingSectionModel.BindingSectionModel>(yaml.Bindings, SshTunnellingSectionModel.BindingSectionModel.FromYaml)
            };
        }
        public SshTunnellingSectionYaml ToYaml()
        {
            return new SshTunnellingSectionYaml
            {
                Bindings = ArrayExtensions.SelectArray<SshTunnellingSectionModel.BindingSectionModel, SshTunnellingSectionYaml.BindingSectionYaml>(this.Bindings, b => b.ToYaml()),
                Enabled = this.Enabled
            };
        }
        public class BindingSectionModel
        {
            /// <summary>
            /// These defaults matter only for a model built directly, because FromYaml overwrites
            /// both values with the parsed endpoint.
            /// </summary>
            private string ipAddress = "0.0.0.0";
            private int port = 22;
            /// <summary>
            /// Fixes the JSON name as ipAddress, whatever naming policy the serializer applies.
            /// </summary>
            [JsonPropertyName("ipAddress")]public string IPAddress{get=>ipAddress;set=>ipAddress=value;}
            public int Port{get=>port;set=>port=value;}
            public static SshTunnellingSectionModel.BindingSectionModel FromYaml(SshTunnellingSectionYaml.BindingSectionYaml yaml)
            {
                if (yaml == null)throw new ArgumentNullException(nameof(yaml));
                // Going through an endpoint normalizes the address: the model gets the text from
                // IPAddress.ToString, not the raw YAML string.
                IPEndPoint ep = yaml.ToEndpoint();
                return new SshTunnellingSectionModel.BindingSectionModel
                {
                    IPAddress = ep.Address.ToString(),
                    Port = ep.Port
                };
            }
            /// <summary>
            /// Copies the address string as is, without parsing it, so the YAML gets exactly what
            /// the model holds.
            /// </summary>
            public SshTunnellingSectionYaml.BindingSectionYaml ToYaml()
            {
                return new SshTunnellingSectionYaml.BindingSectionYaml
                {
                    Port = this.Port,
                    IPAddress = this.IPAddress
                };
            }
        }
    }
}
