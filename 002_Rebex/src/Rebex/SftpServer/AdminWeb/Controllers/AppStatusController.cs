/*
 * Reports the state of the server's YAML configuration to callers who need no sign-in. GetStatus
 * reads the repository's current snapshot once. It maps that snapshot to a status value and an
 * error text, and returns both in an AppStatus model.
 */
using System;
using System.Text.Json;
using FluentValidation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Rebex.SftpServer.AdminWeb.Authorization;
using Rebex.SftpServer.AdminWeb.Models;
using Rebex.SftpServer.AdminWeb.Services;
using Rebex.SftpServer.Config;
using Rebex.SftpServer.Config.YamlConfig;
using Rebex.SftpServer.Users;

namespace Rebex.SftpServer.AdminWeb.Controllers
{
    [AllowAnonymous]
    [Route("[controller]/[action]")]
    public class AppStatusController : Controller
    {
        readonly YamlConfigurationRepository _configRepo;

        public AppStatusController(YamlConfigurationRepository configRepo)
        {
            if (configRepo == null)
                throw new ArgumentNullException(nameof(configRepo));

            _configRepo = configRepo;
        }

        /// <summary>
        /// Checks run in a fixed order: a missing file outranks a load error, and a load error
        /// outranks validation errors. A snapshot that matches none of the four cases throws
        /// NotSupportedException.
        /// </summary>
        ConfigFileStatus ToConfigStatus(ServerConfigurationSnapshot c)
        {
            if (c.IsMissing)
                return ConfigFileStatus.Missing;

            if (c.YamlConfigLoadException != null)
                return ConfigFileStatus.Unparseable;

            if (c.YamlConfigValidationException != null)
                return ConfigFileStatus.WithErrors;

            if (c.Config != null)
                return ConfigFileStatus.OK;

            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns the full ToString text of the first exception present, load before validation,
        /// so it includes the stack trace. Returns null when neither exception is set.
        /// </summary>
        string ToConfigErrorMessage(ServerConfigurationSnapshot c)
        {
            if (c.YamlConfigLoadException != null)
                return c.YamlConfigLoadException.ToString();

            if (c.YamlConfigValidationException != null)
                return c.YamlConfigValidationException.ToString();

            return null;
        }

        [HttpGet]
        public AppStatus GetStatus()
        {
            // The snapshot is read once so that the status and the message describe the same
            // configuration.
            var config = _configRepo.Configuration;

            var configStatus = ToConfigStatus(config);
            var configErrorMessage = ToConfigErrorMessage(config);
            var model = new AppStatus(configStatus, configErrorMessage);
            return model;
        }
    }
}
