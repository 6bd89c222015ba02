/*
 * Holds the server configuration read from a YAML file and reports each reload. A file watcher
 * calls back with each content snapshot or on deletion. Content is parsed, checked by a
 * FluentValidation validator, then converted. The resulting snapshot (Ok, YAML error, validation
 * error or Missing) replaces Configuration and is raised through ConfigurationChanged. With
 * ensureExistsAndValid set, parse failures, validation failures and a missing file are thrown
 * instead of recorded. Save writes serialized YAML through the watcher, and Reset copies the
 * default file over the configured path.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using FluentValidation;
using Rebex.SftpServer.Config.YamlConfig.Validators;
using Rebex.SftpServer.Util.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Rebex.SftpServer.Config.YamlConfig
{
   public class YamlConfigurationRepository : IDisposable
   {
      /// <summary>
      /// Dispose sets this to null so a second Dispose does nothing; Save and Reset expect it still
      /// set.
      /// </summary>
      private FileSnapshotWatcher? _watcher;
      private readonly bool _ensureExistsAndValid;

      public ServerConfigurationSnapshot Configuration { get; private set; }

      public event EventHandler<ServerConfigurationSnapshot>? ConfigurationChanged;

      public YamlConfigurationRepository(string configLocation, bool watchForChanges, bool ensureExistsAndValid)
      {
         _watcher = new FileSnapshotWatcher(configLocation, watchForChanges, true, OnServerConfigurationChanged, OnServerConfigurationDeleted);
         _ensureExistsAndValid = ensureExistsAndValid;
      }

      private void OnServerConfigurationChanged(BytePair snapshot)
      {
         ServerConfigurationYaml sc;

         try
         {
            sc = ParseServerConfiguration(snapshot.First);
         }
         catch (Exception exc)
         {
            // Rethrowing leaves Configuration unchanged; otherwise the error is kept with the
            // snapshot's tag.
            if (_ensureExistsAndValid)
            {
               throw;
            }
            SetConfiguration(ServerConfigurationSnapshot.YamlError(snapshot.Tag, exc));
            return;
         }

         try
         {
            // Only content that parsed reaches validation, and a failure keeps the parsed object
            // in the snapshot next to the exception.
            var validator = new ServerConfigurationYamlValidator();
            validator.ValidateAndThrow(sc);
         }
         catch (Exception exc)
         {
            if (_ensureExistsAndValid)
            {
               throw;
            }
            SetConfiguration(ServerConfigurationSnapshot.ValidationError(snapshot.Tag, sc, exc));
            return;
         }

         // ToConfiguration sits outside both try blocks, so anything it throws reaches the watcher
         // whatever the flag says.
         var c = sc.ToConfiguration();
         SetConfiguration(ServerConfigurationSnapshot.Ok(snapshot.Tag, sc, c));
      }

      private void OnServerConfigurationDeleted()
      {
         if (_ensureExistsAndValid)
         {
            throw ExceptionTracker.LogErrorFormat(new FileNotFoundException("Configuration does not exist"), @"Configuration file {path:l} does not exist. If this is a new installation, use {cmd:l} to create one or copy {from:l} to {to:l}.", new object[] { ConfigPaths.ConfigFolderName + "/config.yaml", "pritemex.exe install", ConfigPaths.ConfigFolderName + "/config-default.yaml", ConfigPaths.ConfigFolderName + "/config.yaml" });
         }

         SetConfiguration(ServerConfigurationSnapshot.Missing);
      }

      private void SetConfiguration(ServerConfigurationSnapshot snapshot)
      {
         // Configuration is updated before handlers run, so a handler reading it sees the new
         // snapshot.
         Configuration = snapshot;
         ConfigurationChanged?.Invoke(this, snapshot);
      }

      public async Task Save(ServerConfigurationYaml value)
      {
         var yamlContent = YamlSerialization.SerializeYaml(value);
         var content = Encoding.UTF8.GetBytes(yamlContent);
         await _watcher!.SaveContentAsync(content).ConfigureAwait(false);
      }

      public async Task Reset(bool overwrite)
      {
         // Without overwrite the default is copied only when no configuration file exists yet;
         // with it the file is always replaced.
         var save = overwrite || !File.Exists(ConfigPaths.ConfigPath);

         // The wait starts before the copy so the change the copy causes cannot be missed, and it
         // times out after two seconds.
         var waitForFileSave = save ? _watcher!.WaitForChangeAsync(TimeSpan.FromSeconds(2)) : Task.CompletedTask;

         if (save)
         {
            File.Copy(Path.Combine(ConfigPaths.ConfigFolder, ConfigPaths.ConfigDefaultFileName), ConfigPaths.ConfigPath, overwrite);
         }

         // A copy that leaves the content as it was raises no change, so the wait gives up quietly.
         try
         {
            await waitForFileSave.ConfigureAwait(false);
         }
         catch (TimeoutException)
         {
         }
      }

      private static ServerConfigurationYaml ParseServerConfiguration(byte[] configuration)
      {
         using var ms = new MemoryStream(configuration);
         using var sr = new StreamReader(ms, Encoding.UTF8);
         // Bytes are decoded as UTF-8, the encoding Save writes.
         return ParseServerConfiguration(sr.ReadToEnd());
      }

      public static ServerConfigurationYaml ParseServerConfiguration(string configuration, bool validate = false)
      {
         // The watcher path passes no validator here because OnServerConfigurationChanged
         // validates afterwards and records failures separately.
         return YamlSerialization.LoadConfig<ServerConfigurationYaml>(configuration, () => new ServerConfigurationNodeOverride(), validate ? new ServerConfigurationYamlValidator() : null, "config.yaml");
      }

      public void Dispose()
      {
         if (_watcher is null)
         {
            return;
         }

         _watcher.Dispose();
         _watcher = null;
      }
   }
}
