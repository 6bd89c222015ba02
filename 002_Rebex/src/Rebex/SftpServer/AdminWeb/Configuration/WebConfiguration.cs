/*
 * Loads the admin web settings from YAML and falls back to defaults: one binding on localhost port
 * 8880 plus default experimental and logging sections.
 */
using System.IO;
using Rebex.SftpServer.Config;
using YamlDotNet.Serialization.NamingConventions;

namespace Rebex.SftpServer.AdminWeb.Configuration {
	public class WebConfiguration {
		public Binding[] Bindings { get; set; } = {
			new Binding() {
				Hostname = "localhost",
				Port = 8880
			}
		};

		public ExperimentalSection Experimental { get; set; } = new ExperimentalSection();
		public WebLoggingSection Logging { get; set; } = new WebLoggingSection();

		public static WebConfiguration LoadOrDefault(string fileName = null) {
			if (fileName == null) fileName = ConfigPaths.WebConfigPath;
			// A file deleted between the Exists check and the read also yields defaults, but parse
			// errors propagate.
			if (File.Exists(fileName)) {
				try {
					var content = File.ReadAllText(fileName);
					return Parse(content);
				}
				catch (FileNotFoundException) { }
			}

			return new WebConfiguration();
		}

		public static WebConfiguration Parse(string yaml) {
			return YamlSerialization.LoadConfig<WebConfiguration>(yaml, () => null, null, null);
		}
	}
}
