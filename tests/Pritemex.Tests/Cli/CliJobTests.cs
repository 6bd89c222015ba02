using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Castle.MicroKernel;
using Castle.Windsor;
using Rebex.Net;
using Rebex.SftpServer.Cli;
using Rebex.SftpServer.Licensing;
using Rebex.SftpServer.Users;
using Xunit;

// The program's folders (ConfigPaths.AppDirectory) are one setting of the process, which the web
// administration tests move to a folder of their own: tests that use them must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pritemex.Tests.Cli
{
	/// <summary>
	/// The jobs of the server's command line, each run as Program runs it: the arguments go through
	/// VerbParser with CliCommandRunner's verbs, and the verb through CliCommandRunner with the
	/// container that ContainerSetup builds. They work in the program folder's config folder (the
	/// test output folder), so they run one after another.
	/// </summary>
	[Collection("ConfigFolder")]
	public class CliJobTests : IDisposable
	{
		/// <summary>
		/// xUnit makes a new instance for each test, so each test gets its own folder, which
		/// Dispose deletes.
		/// </summary>
		private readonly string temp = Path.Combine(Path.GetTempPath(), "pritemex-cli-" + Guid.NewGuid().ToString("N"));
		private readonly IWindsorContainer container;
		private readonly IKernel kernel;
		/// <summary>
		/// Kept so that Dispose puts the console back even when a test fails while output is
		/// captured.
		/// </summary>
		private readonly TextWriter stdout = Console.Out;

		public CliJobTests()
		{
			Directory.CreateDirectory(temp);
			// Back to the program's own folder (the test output folder), where its data files are.
			ConfigPaths.AppDirectory = null;
			container = ContainerSetup.CreateContainer();
			kernel = container.Kernel;
			// Init runs only when config.yaml is missing, so the tests share the configuration
			// that an earlier run left.
			if (!File.Exists(ConfigPaths.ConfigPath))
				Run("init");
		}

		public void Dispose()
		{
			Console.SetOut(stdout);
			container.Dispose();
			Directory.Delete(temp, true);
		}

		private static VerbOptionsBase Parse(params string[] args)
			=> VerbParser.Parse<VerbOptionsBase>(CliCommandRunner.CliOptionTypes, args, Path.Combine("pritemex", "_"));

		/// <summary>
		/// A null from Parse means the arguments were refused and help was printed, so the verb
		/// would not run.
		/// </summary>
		private IDisposable Run(params string[] args)
		{
			var verb = Parse(args);
			Assert.NotNull(verb);
			return new CliCommandRunner(kernel).Execute(verb);
		}

		/// <summary>
		/// The console is restored in finally, so a verb that throws does not leave later output
		/// captured.
		/// </summary>
		private string RunAndCapture(params string[] args)
		{
			var output = new StringWriter();
			Console.SetOut(output);
			try
			{
				Run(args);
			}
			finally
			{
				Console.SetOut(stdout);
			}
			return output.ToString();
		}

		/// <summary>
		/// The arguments must be refused; the help or usage text that the parser prints is
		/// returned.
		/// </summary>
		private string ParseAndCapture(params string[] args)
		{
			var output = new StringWriter();
			Console.SetOut(output);
			try
			{
				Assert.Null(Parse(args));
			}
			finally
			{
				Console.SetOut(stdout);
			}
			return output.ToString();
		}

		private IUserStore Users => kernel.Resolve<IUserStore>();

		[Fact]
		public void BadVerbShowsHelpAndMissingOptionShowsUsage()
		{
			Assert.Contains("pritemex <verb> --help", ParseAndCapture("frobnicate"));

			var missing = ParseAndCapture("path", "delete", "-u", "bob");
			Assert.Contains("Required option 'virtualPath' is missing.", missing);
			Assert.Contains("Usage: pritemex path delete", missing);

			Assert.Contains("Required value 'Username' is missing.", ParseAndCapture("user", "add"));
		}

		[Fact]
		public void Init_CreatesConfigurationAndHostKeys()
		{
			// File.Delete does not throw for a missing file, and deleting first shows that init
			// writes the files rather than finding old ones.
			foreach (var file in new[] { ConfigPaths.ConfigPath, ConfigPaths.AliasesPath, ConfigPaths.WebConfigPath })
				File.Delete(file);
			if (Directory.Exists(ConfigPaths.KeysFolderPath))
				Directory.Delete(ConfigPaths.KeysFolderPath, true);

			Run("init");

			Assert.True(File.Exists(ConfigPaths.ConfigPath));
			Assert.True(File.Exists(ConfigPaths.AliasesPath));
			Assert.True(File.Exists(ConfigPaths.WebConfigPath));
			Assert.NotEmpty(Directory.GetFiles(ConfigPaths.KeysFolderPath));
		}

		[Fact]
		public void User_AddUpdateUnlockListDelete()
		{
			// A random name, so a user left in the shared config by an earlier failed run cannot
			// collide with this one.
			var name = "u" + Guid.NewGuid().ToString("N").Substring(0, 8);
			Run("user", "add", name, "--password", "first secret", "--rootdir", temp, "--webadmin");

			var user = Users.GetUser(name);
			Assert.True(user.ValidatePassword("first secret"));
			Assert.Contains("webadmin", user.Roles);
			Assert.Equal(temp, user.PathMappings.Single().PhysicalPath);

			Run("user", "update", name, "--password", "second secret", "--noadmin");
			user = Users.GetUser(name);
			Assert.False(user.ValidatePassword("first secret"));
			Assert.True(user.ValidatePassword("second secret"));
			Assert.DoesNotContain("webadmin", user.Roles);

			var history = kernel.Resolve<ILoginHistoryStore>();
			// Seven failed logins are recorded so that unlock has a count to bring back to zero.
			history.GetModifySave(name, h => new UserLoginHistory(h) { FailedLoginCount = 7 });
			Run("user", "unlock", name);
			Assert.Equal(0, history.Get(name).FailedLoginCount);

			Assert.Contains(name, RunAndCapture("user", "list"));

			Run("user", "delete", name);
			Assert.False(Users.UserExists(name));
		}

		[Fact]
		public void Path_SetListDelete()
		{
			var name = "p" + Guid.NewGuid().ToString("N").Substring(0, 8);
			Run("user", "add", name, "--password", "secret");

			// Without a sub-verb, path sets a mapping; "--fset r" gives read access only.
			Run("path", "-u", name, "-v", "/data", "-p", temp, "--fset", "r");
			var mapping = Users.GetUser(name).PathMappings.Single(m => m.VirtualPath == "/data");
			Assert.Equal(temp, mapping.PhysicalPath);
			Assert.Equal(FileAccessRights.Read, mapping.FileAccess);

			Run("path", "list", "-u", name);

			Run("path", "delete", "-u", name, "-v", "/data");
			Assert.Empty(Users.GetUser(name).PathMappings);
			Run("user", "delete", name);
		}

		[Fact]
		public void UserListVerbose_PrintsAPathWithBraces()
		{
			var name = "p" + Guid.NewGuid().ToString("N").Substring(0, 8);
			Run("user", "add", name, "--password", "secret");
			// Braces in the folder name make the test fail if the verbose list handles the path as
			// a format string.
			var folder = Path.Combine(temp, "{team}");
			Directory.CreateDirectory(folder);
			Run("path", "-u", name, "-v", "/team", "-p", folder, "--fset", "r");

			Assert.Contains(folder, RunAndCapture("user", "list", "-v"));
			Run("user", "delete", name);
		}

		[Fact]
		public void Keygen_WritesKeyOfTheChosenType()
		{
			var file = Path.Combine(temp, "key");
			Run("keygen", file, "-t", "ed25519");

			Assert.Equal(SshHostKeyAlgorithm.ED25519, new SshPrivateKey(file).KeyAlgorithm);
			// A 3000-bit RSA key is refused with NotSupportedException.
			Assert.Throws<NotSupportedException>(() => Run("keygen", Path.Combine(temp, "bad"), "-t", "rsa", "-b", "3000"));
		}

		[Fact]
		public void VersionAndLicensePrint()
		{
			// The version verb prints the version and nothing else.
			Assert.Equal(ProductConstants.AssemblyFileVersion.ToString(), RunAndCapture("--version").Trim());
			Assert.Contains("END USER LICENSE AGREEMENT", RunAndCapture("--license"));
		}

		[Fact]
		public void IssueFree_WritesLicenceThatParsesWithTheMatchingPublicKey()
		{
			// A fresh key pair stands as the master key; the licence is read back with its public
			// key in SSH text form.
			var masterKey = HostKeys.CreateKey("rsa", 2048);
			var keyFile = Path.Combine(temp, "master.pem");
			masterKey.Save(keyFile, null, KeyFormat.Pem);
			var output = Path.Combine(temp, "license.key");

			Run("__issue", "free", "--key", keyFile, "--output", output, "--version", "1.0", "--company", "ACME", "--email", "admin@acme.test");

			var publicKey = Encoding.ASCII.GetBytes(masterKey.GetSshPublicKey().ToString());
			var license = Assert.IsType<FreeLicense>(LicenseData.Parse(File.ReadAllText(output), publicKey));
			Assert.Equal("ACME", license.CompanyName);
			Assert.Equal(new Version(1, 0), license.Version);

			// Another key does not verify it, and the product's own master key is absent.
			var otherKey = Encoding.ASCII.GetBytes(HostKeys.CreateKey("rsa", 2048).GetSshPublicKey().ToString());
			Assert.Throws<FormatException>(() => LicenseData.Parse(File.ReadAllText(output), otherKey));
		}

		[Fact]
		public void RunAndInstall_RefuseWithoutLicence()
		{
			// Program checks the licence before it runs the server.
			Assert.Throws<System.ComponentModel.DataAnnotations.ValidationException>(() => kernel.Resolve<LicenseLoader>().ValidateLicense());
			// Install refuses as well when the config folder holds no licence.
			Assert.Throws<System.ComponentModel.DataAnnotations.ValidationException>(() => Run("install"));
		}

		[Fact]
		public void FileZillaUsers_AreConvertedWithPasswordAndFolders()
		{
			var salt = "abcdefgh";
			// The stored value is the lowercase hex SHA-512 of the password followed by the salt.
			var hash = SHA512.HashData(Encoding.UTF8.GetBytes("fz secret" + salt));
			// The group's Dir "/srv/:u" has ":u" replaced by the user name, giving "/srv/fzuser",
			// and its alias "/home" becomes the virtual path. The user's own Dir becomes "/" with
			// read and write.
			var xml = new XDocument(new XElement("FileZillaServer",
				new XElement("Groups", new XElement("Group", new XAttribute("Name", "staff"),
					new XElement("Permissions", new XElement("Permission", new XAttribute("Dir", "/srv/:u"),
						new XElement("Option", new XAttribute("Name", "FileRead"), "1"),
						new XElement("Aliases", new XElement("Alias", "/home")))))),
				new XElement("Users", new XElement("User", new XAttribute("Name", "fzuser"),
					new XElement("Option", new XAttribute("Name", "Pass"), Convert.ToHexString(hash).ToLowerInvariant()),
					new XElement("Option", new XAttribute("Name", "Salt"), salt),
					new XElement("Option", new XAttribute("Name", "Group"), "staff"),
					new XElement("Option", new XAttribute("Name", "Enabled"), "1"),
					new XElement("Permissions", new XElement("Permission", new XAttribute("Dir", temp),
						new XElement("Option", new XAttribute("Name", "FileRead"), "1"),
						new XElement("Option", new XAttribute("Name", "FileWrite"), "1")))))));

			var user = ConfiguredUser.ParseUsers(xml).Single().ToUser();

			Assert.Equal("fzuser", user.Username);
			Assert.True(user.ValidatePassword("fz secret"));
			Assert.Contains(user.PathMappings, m => m.VirtualPath == "/" && m.PhysicalPath == temp && m.FileAccess == (FileAccessRights.Read | FileAccessRights.Write));
			Assert.Contains(user.PathMappings, m => m.VirtualPath == "/home" && m.PhysicalPath == "/srv/fzuser" && m.FileAccess == FileAccessRights.Read);
		}

		[Fact]
		public void Svc_InstallAndUninstallWithTheServiceManager()
		{
			// Cleared again in finally, so no later test in the process runs with it set.
			Environment.SetEnvironmentVariable("WIN32_SERVICES_DIR", temp);
			try
			{
				Run("svc", "install", "--startup", "Manual");
				var definition = ServiceControlBase.GetService("PritemexSftpServer");
				Assert.NotNull(definition);
				// "--startup Manual" gives a service that does not start automatically.
				Assert.False(definition.AutoStart);
				Assert.Contains("run --run-as-service", definition.BinaryPath);

				Run("svc", "uninstall");
				Assert.Null(ServiceControlBase.GetService("PritemexSftpServer"));
			}
			finally
			{
				Environment.SetEnvironmentVariable("WIN32_SERVICES_DIR", null);
			}
		}
	}
}
