/*
 * Maps the users configuration section between YAML and an editable model holding the username
 * pattern, the password hash algorithm and the salt size. Both nullable password settings are
 * copied unchanged in each direction, so a null value stays null. The pattern is stored as
 * UsernamePattern in YAML and as UsernameRegex in the model.
 */
using System;
using Rebex.SftpServer.Config.YamlConfig;
namespace Rebex.SftpServer.AdminWeb.Models.Configuration
{
    public class UsersSectionModel
    {
        private Rebex.Security.Cryptography.HashingAlgorithmId? passwordHashAlgorithm;
        private int? passwordSaltSize;
        private string usernameRegex;
        public Rebex.Security.Cryptography.HashingAlgorithmId? PasswordHashAlgorithm{get=>passwordHashAlgorithm;set=>passwordHashAlgorithm=value;}
        public int? PasswordSaltSize{get=>passwordSaltSize;set=>passwordSaltSize=value;}
        public string UsernameRegex{get=>usernameRegex;set=>usernameRegex=value;}
        /// <summary>
        /// Throws on a null section rather than returning an empty model.
        /// </summary>
        public static UsersSectionModel FromYaml(UsersSectionYaml yaml)
        {
            if (yaml == null)throw new ArgumentNullException(nameof(yaml));
            return new UsersSectionModel
            {
                UsernameRegex = yaml.UsernamePattern,
                PasswordHashAlgorithm = yaml.PasswordHashAlgorithm,
                PasswordSaltSize = yaml.PasswordSaltSize
            };
        }
        /// <summary>
        /// Before it is written, the regex passes through StringExtensions.NullIfWhiteSpace, so a
        /// blank pattern in the model is not stored as text.
        /// </summary>
        public UsersSectionYaml ToYaml()
        {
            return new UsersSectionYaml
            {
                UsernamePattern = StringExtensions.NullIfWhiteSpace(this.UsernameRegex),
                PasswordHashAlgorithm = this.PasswordHashAlgorithm,
                PasswordSaltSize = this.PasswordSaltSize
            };
        }
    }
}
