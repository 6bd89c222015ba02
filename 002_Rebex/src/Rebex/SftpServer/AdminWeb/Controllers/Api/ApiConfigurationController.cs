/*
 * Serves the admin web's JSON endpoints for reading, resetting and saving the server
 * configuration, which is held in a YAML-backed repository injected at construction. It also
 * offers two key helpers: one parses an uploaded public key, and one loads a key directory and
 * reports any problems found. When the configuration file is missing, GetConfiguration returns
 * status 555 with a "FileNotFound" error instead of a model.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Rebex.SftpServer.Config.RuntimeConfig;
using Rebex.SftpServer.Config.YamlConfig;

namespace Rebex.SftpServer.AdminWeb.Controllers.Api {
  [Route("Api/[action]")]
  [ValidateAntiForgeryToken]
  public class ApiConfigurationController : Controller {
    private readonly YamlConfigurationRepository _configRepo;

    public ApiConfigurationController(YamlConfigurationRepository configRepo) {
      if (configRepo == null) {
        throw new ArgumentNullException(nameof(configRepo));
      }

      _configRepo = configRepo;
    }


    [HttpGet]
    public object GetConfiguration() {
      var snapshot = _configRepo.Configuration;

      if (snapshot.IsMissing) {
        // The nonstandard status 555 lets the client tell a missing configuration file apart from
        // ordinary failures.
        HttpContext.Response.StatusCode = 555;
        return Json(new ErrorResponse<string>("FileNotFound"));
      }

      var config = _configRepo.Configuration.YamlConfig;
      return Models.Configuration.ServerConfigurationModel.FromYamlConfig(config);
    }


    [HttpPost]
    public Task ResetConfiguration([FromBody] bool overwrite) {
      return _configRepo.Reset(overwrite);
    }


    [HttpPost]
    public async Task<object> SaveConfiguration(
        [FromBody] Models.Configuration.ServerConfigurationModel co) {
      // Model-binding validation is checked before any YAML is built, so an invalid model never
      // reaches Save.
      if (!ModelState.IsValid) {
        return BadRequest(ModelState);
      }

      var configYaml = co.ToYaml();

      await _configRepo.Save(configYaml)
        .ConfigureAwait(false);

      return Json(null);
    }


    [HttpPost]
    public object ParsePublicKey([FromBody] byte[] data) {
      // Any exception from loading the key becomes a "publicKey" model error and a 400 response,
      // so its message reaches the client.
      try {
        return PublicKeySection.Load(data);
      } catch (Exception ex) {
        ModelState.AddModelError("publicKey", ex.Message);
        return BadRequest(ModelState);
      }
    }


    [HttpPost]
    public Models.PrivateKeyGroup LoadKeys([FromBody] string path) {
      // Messages logged by the loader go only to this sink, and its errors and warnings are
      // returned in the response rather than to the server log.
      var evHandler = new MessageCollectingSink();
      var logger = new Serilog.LoggerConfiguration()
        .AuditTo.Sink(evHandler)
        .CreateLogger();

      var keyGroup = new KeyDirectoryLoader(logger, Array.Empty<string>());

      keyGroup.LoadKeys(path);

      return new Models.PrivateKeyGroup {
        Errors = evHandler.Errors,
        Warnings = evHandler.WarningsAndAbove,
        Path = path,
        AssociatedKeys = keyGroup.LoadedKeys
          .Select(o => new Models.KeyInfo(o))
          .ToArray()
      };
    }
  }
}
