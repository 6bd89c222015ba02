using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Rebex.SftpServer.AdminWeb;
using Rebex.SftpServer.AdminWeb.Configuration;
using Rebex.SftpServer.Users;
using Xunit;

namespace Pritemex.Tests.Web
{
	/// <summary>
	/// Starts the web administration's own host on a loopback port, over a fresh data folder
	/// holding the default server configuration and one webadmin user.
	/// </summary>
	public sealed class AdminWebHost : IDisposable
	{
		public const string AdminName = "webtester";
		public const string AdminPassword = "S3cret-pass";

		private readonly IHost _host;

		public AdminWebHost()
		{
			var appDirectory = ConfigPaths.AppDirectory;
			// A fresh folder per host keeps the tests from touching the application's own
			// configuration.
			var dataDirectory = Path.Combine(Path.GetTempPath(), "pritemex-web-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(dataDirectory, "config"));
			File.Copy(Path.Combine(appDirectory, "config", "config-default.yaml"), Path.Combine(dataDirectory, "config", "config-default.yaml"));
			// config.yaml starts as a copy of the defaults, so GetConfiguration first reports the
			// default values.
			File.Copy(Path.Combine(appDirectory, "config", "config-default.yaml"), Path.Combine(dataDirectory, "config", "config.yaml"));
			// This is set after copying from the application folder and before the host is built,
			// so the host reads and writes only the temporary folder.
			ConfigPaths.AppDirectory = dataDirectory;

			// Port 0 lets the system pick a free port. The listener is stopped again so the web
			// host can bind that port.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			Port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();

			var cfg = new WebConfiguration { Bindings = new[] { new Binding { Hostname = "127.0.0.1", Port = Port } } };
			_host = new WaVerbHandler(cfg).BuildHost();
			_host.Start();

			// The user is made as the server's "user add --webadmin" makes it.
			var users = _host.Services.GetRequiredService<UserManager>();
			var user = new User(AdminName);
			users.SetUserPassword(user, AdminPassword);
			user.Roles.Add("webadmin");
			users.Add(user);
		}

		public int Port { get; }

		/// <summary>Adds a user as the server's "user add" does.</summary>
		public void AddUser(string name, string password, bool webadmin)
		{
			var users = _host.Services.GetRequiredService<UserManager>();
			var user = new User(name);
			users.SetUserPassword(user, password);
			if (webadmin)
				user.Roles.Add("webadmin");
			users.Add(user);
		}

		public void Dispose()
		{
			_host.StopAsync().GetAwaiter().GetResult();
			_host.Dispose();
			// AppDirectory is static. It is reset here because other tests in the "ConfigFolder"
			// collection read it too.
			ConfigPaths.AppDirectory = null;
		}
	}

	/// <summary>
	/// A browser-like client: keeps cookies and sends the antiforgery token back in the header.
	/// </summary>
	public sealed class AdminWebClient : IDisposable
	{
		private readonly CookieContainer _cookies = new CookieContainer();
		private readonly HttpClient _http;
		private readonly Uri _base;

		public AdminWebClient(int port)
		{
			_base = new Uri("http://127.0.0.1:" + port + "/");
			// With redirects turned off, each test sees the status the application itself
			// returned, not the page a redirect leads to.
			_http = new HttpClient(new HttpClientHandler { CookieContainer = _cookies, AllowAutoRedirect = false }) { BaseAddress = _base };
		}

		/// <summary>
		/// The token is read from the cookie of the same name as the header it is sent back in. It
		/// is null until a first answer has set it.
		/// </summary>
		public string Token => _cookies.GetCookies(_base)[Startup.XsrfHeaderTokenName]?.Value;

		public async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, object body = null, bool withToken = true)
		{
			var request = new HttpRequestMessage(method, url);
			if (body != null)
				request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
			// withToken: false lets a test send a request the antiforgery check must refuse.
			if (withToken && Token != null)
				request.Headers.Add(Startup.XsrfHeaderTokenName, Token);
			return await _http.SendAsync(request);
		}

		public async Task<HttpResponseMessage> LoginAsync(string username, string password)
		{
			// Any answer of the application sets the token cookie.
			await SendAsync(HttpMethod.Get, "License/Get");
			return await SendAsync(HttpMethod.Post, "Auth/Login", new { username, password });
		}

		public async Task<JsonElement> JsonAsync(HttpMethod method, string url, object body = null)
		{
			var response = await SendAsync(method, url, body);
			var text = await response.Content.ReadAsStringAsync();
			// On failure the message carries the URL, status code and body.
			Assert.True(response.IsSuccessStatusCode, url + ": " + (int)response.StatusCode + " " + text);
			return JsonDocument.Parse(text).RootElement;
		}

		public void Dispose() => _http.Dispose();
	}

	/// <summary>
	/// Tests in one xunit collection never run in parallel. Every test here changes shared state
	/// through ConfigPaths or the one host.
	/// </summary>
	[Collection("ConfigFolder")]
	public class AdminWebTests : IClassFixture<AdminWebHost>
	{
		private readonly AdminWebHost _host;

		public AdminWebTests(AdminWebHost host)
		{
			_host = host;
		}

		/// <summary>
		/// A new client with its own cookies, logged in as the webadmin user made by the host.
		/// </summary>
		private async Task<AdminWebClient> LoggedInAsync()
		{
			var client = new AdminWebClient(_host.Port);
			var response = await client.LoginAsync(AdminWebHost.AdminName, AdminWebHost.AdminPassword);
			Assert.Equal(HttpStatusCode.OK, response.StatusCode);
			return client;
		}

		[Fact]
		public async Task Auth_LogsInReportsCurrentUserAndLogsOut()
		{
			using var client = await LoggedInAsync();

			var current = await client.JsonAsync(HttpMethod.Get, "Auth/CurrentUser");
			Assert.Equal(AdminWebHost.AdminName, current.GetProperty("username").GetString());

			await client.SendAsync(HttpMethod.Post, "Auth/Logout");
			var currentAfter = await client.SendAsync(HttpMethod.Get, "Auth/CurrentUser");
			// Once logged out, CurrentUser answers with an empty body rather than an error.
			Assert.Equal("", await currentAfter.Content.ReadAsStringAsync());
			var after = await client.SendAsync(HttpMethod.Get, "Api/GetUsers");
			Assert.False(after.IsSuccessStatusCode);
		}

		[Fact]
		public async Task Auth_RefusesWrongPasswordAndMissingToken()
		{
			using var client = new AdminWebClient(_host.Port);
			var wrong = await client.LoginAsync(AdminWebHost.AdminName, "wrong");
			Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
			Assert.Contains("Invalid login or password", await wrong.Content.ReadAsStringAsync());

			// The right password is still refused when the antiforgery header is missing.
			var noToken = await client.SendAsync(HttpMethod.Post, "Auth/Login", new { username = AdminWebHost.AdminName, password = AdminWebHost.AdminPassword }, withToken: false);
			Assert.Equal(HttpStatusCode.BadRequest, noToken.StatusCode);
		}

		[Fact]
		public async Task Auth_RefusesUserWithoutWebadminRole()
		{
			// The fixture is one host for the whole class, so each test adds users under names no
			// other test uses.
			_host.AddUser("plainuser", "pw-plain", webadmin: false);
			using var client = new AdminWebClient(_host.Port);
			var response = await client.LoginAsync("plainuser", "pw-plain");
			Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
			Assert.Contains("does not have webadmin privileges", await response.Content.ReadAsStringAsync());
		}

		[Fact]
		public async Task Auth_LocksAccountAfterFailedLoginsUntilUnlocked()
		{
			_host.AddUser("lockme", "pw-lock", webadmin: true);
			using var client = new AdminWebClient(_host.Port);
			// Ten wrong passwords are meant to reach the lockout threshold of the default
			// configuration.
			for (var i = 0; i < 10; i++)
				await client.LoginAsync("lockme", "wrong");

			// While locked, even the right password is refused.
			var locked = await client.LoginAsync("lockme", "pw-lock");
			Assert.Contains("Account is currently locked", await locked.Content.ReadAsStringAsync());

			using var admin = await LoggedInAsync();
			var users = await admin.JsonAsync(HttpMethod.Get, "Api/GetUsers");
			Assert.True(users.EnumerateArray().Single(u => u.GetProperty("username").GetString() == "lockme").GetProperty("isLocked").GetBoolean());
			// The body is the bare user name, sent as a JSON string.
			Assert.Equal(HttpStatusCode.OK, (await admin.SendAsync(HttpMethod.Post, "Api/UnlockUser", "lockme")).StatusCode);

			var unlocked = await client.LoginAsync("lockme", "pw-lock");
			Assert.Equal(HttpStatusCode.OK, unlocked.StatusCode);
		}

		[Fact]
		public async Task Api_WithoutLoginIsRefused()
		{
			using var client = new AdminWebClient(_host.Port);
			await client.SendAsync(HttpMethod.Get, "License/Get");
			var response = await client.SendAsync(HttpMethod.Get, "Api/GetUsers");
			Assert.False(response.IsSuccessStatusCode);
		}

		[Fact]
		public async Task ApiUsers_AddEditListAndRemoveUser()
		{
			using var client = await LoggedInAsync();
			// A random name keeps this user from clashing with others in the shared host.
			var name = "u" + Guid.NewGuid().ToString("N").Substring(0, 8);

			// The physical path must exist, and the temp folder always does.
			await client.JsonAsync(HttpMethod.Post, "Api/AddUser", new { username = name, password = "pw1", passwordSet = true, paths = new[] { new { virtualPath = "/", physicalPath = Path.GetTempPath() } } });
			var listed = await client.JsonAsync(HttpMethod.Get, "Api/GetUsers");
			Assert.Contains(listed.EnumerateArray(), u => u.GetProperty("username").GetString() == name);

			await client.JsonAsync(HttpMethod.Post, "Api/EditUser", new { username = name, passwordSet = true, isAdmin = true });
			var edited = await client.JsonAsync(HttpMethod.Get, "Api/GetUser?username=" + name);
			Assert.True(edited.GetProperty("isAdmin").GetBoolean());

			var removed = await client.SendAsync(HttpMethod.Delete, "Api/RemoveUser?username=" + name);
			Assert.Equal(HttpStatusCode.OK, removed.StatusCode);
			var after = await client.JsonAsync(HttpMethod.Get, "Api/GetUsers");
			Assert.DoesNotContain(after.EnumerateArray(), u => u.GetProperty("username").GetString() == name);
		}

		[Fact]
		public async Task ApiUsers_AddExistingUserIsRefused()
		{
			using var client = await LoggedInAsync();
			var response = await client.SendAsync(HttpMethod.Post, "Api/AddUser", new { username = AdminWebHost.AdminName, password = "x", passwordSet = true });
			Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
		}

		[Fact]
		public async Task ApiConfiguration_SavesAndResetsConfiguration()
		{
			using var client = await LoggedInAsync();
			var config = JsonNode.Parse((await client.JsonAsync(HttpMethod.Get, "Api/GetConfiguration")).GetRawText());
			// Raising the threshold by one makes the save observable. ResetConfiguration must
			// bring back the original value.
			var threshold = (int)config["accountLockout"]["threshold"];
			config["accountLockout"]["threshold"] = threshold + 1;
			// The algorithm lists are sent as the suite the configuration file names.
			foreach (var list in new[] { "encryptionAlgorithms", "hostKeyAlgorithms", "kexAlgorithms", "macAlgorithms" })
				config["ssh"][list] = new JsonArray("__MODERN");

			await client.JsonAsync(HttpMethod.Post, "Api/SaveConfiguration", config);
			var saved = await client.JsonAsync(HttpMethod.Get, "Api/GetConfiguration");
			Assert.Equal(threshold + 1, saved.GetProperty("accountLockout").GetProperty("threshold").GetInt32());

			Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(HttpMethod.Post, "Api/ResetConfiguration", true)).StatusCode);
			var reset = await client.JsonAsync(HttpMethod.Get, "Api/GetConfiguration");
			Assert.Equal(threshold, reset.GetProperty("accountLockout").GetProperty("threshold").GetInt32());
		}

		[Fact]
		public async Task ApiConfiguration_RefusesOverlappingBindings()
		{
			using var client = await LoggedInAsync();
			var config = JsonNode.Parse((await client.JsonAsync(HttpMethod.Get, "Api/GetConfiguration")).GetRawText());
			foreach (var list in new[] { "encryptionAlgorithms", "hostKeyAlgorithms", "kexAlgorithms", "macAlgorithms" })
				config["ssh"][list] = new JsonArray("__MODERN");
			config["bindings"] = new JsonArray(
				new JsonObject { ["address"] = "127.0.0.1", ["port"] = 2222, ["sftp"] = true },
				new JsonObject { ["address"] = "127.0.0.1", ["port"] = 2222, ["sftp"] = true });

			var response = await client.SendAsync(HttpMethod.Post, "Api/SaveConfiguration", config);
			Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
			var errors = await response.Content.ReadAsStringAsync();
			// Only the later binding is reported, as the one overlapping an earlier one.
			Assert.Contains("Bindings[1].Address", errors);
			Assert.DoesNotContain("Bindings[0].Address", errors);
		}

		[Fact]
		public async Task ApiConfiguration_LoadsKeysAndParsesPublicKey()
		{
			using var client = await LoggedInAsync();
			var keyFile = Path.Combine(ConfigPaths.ConfigFolder, "web-test-key");
			var key = Rebex.Net.SshPrivateKey.Generate(Rebex.Net.SshHostKeyAlgorithm.RSA, 2048);
			// The key is saved without a password, in OpenSSH format.
			key.Save(keyFile, null, KeyFormat.OpenSsh);

			var group = await client.JsonAsync(HttpMethod.Post, "Api/LoadKeys", keyFile);
			Assert.Single(group.GetProperty("associatedKeys").EnumerateArray());

			// The body is one authorized_keys line, "type base64 comment". System.Text.Json sends
			// a byte array as a base64 string.
			var parsed = await client.JsonAsync(HttpMethod.Post, "Api/ParsePublicKey", Encoding.ASCII.GetBytes("ssh-rsa " + Convert.ToBase64String(key.GetPublicKey()) + " web-test"));
			Assert.Equal("RSA", parsed[0].GetProperty("algorithm").GetString());
			// Three bytes that form no key must give 400, not an empty list.
			var bad = await client.SendAsync(HttpMethod.Post, "Api/ParsePublicKey", new byte[] { 1, 2, 3 });
			Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
		}

		[Fact]
		public async Task ApiConfiguration_SavesConfigurationWithoutLockoutSection()
		{
			using var client = await LoggedInAsync();
			var config = JsonNode.Parse((await client.JsonAsync(HttpMethod.Get, "Api/GetConfiguration")).GetRawText()).AsObject();
			foreach (var list in new[] { "encryptionAlgorithms", "hostKeyAlgorithms", "kexAlgorithms", "macAlgorithms" })
				config["ssh"][list] = new JsonArray("__MODERN");
			// The saved configuration has no lockout section at all. It is reset afterwards so
			// later tests see the defaults again.
			config.Remove("accountLockout");

			var response = await client.SendAsync(HttpMethod.Post, "Api/SaveConfiguration", config);
			Assert.Equal(HttpStatusCode.OK, response.StatusCode);
			Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(HttpMethod.Post, "Api/ResetConfiguration", true)).StatusCode);
		}

		[Fact]
		public async Task ApiConfiguration_ParsesAuthorizedKeysLineEndingInCrLf()
		{
			using var client = await LoggedInAsync();
			// Two keys, each line ending in CRLF. Both must parse, with no trailing CR spoiling
			// the base64.
			var lines = Enumerable.Range(0, 2)
				.Select(_ => "ecdsa-sha2-nistp256 " + Convert.ToBase64String(Rebex.Net.SshPrivateKey.Generate(Rebex.Net.SshHostKeyAlgorithm.ECDsaNistP256).GetPublicKey()) + "\r\n");

			var parsed = await client.JsonAsync(HttpMethod.Post, "Api/ParsePublicKey", Encoding.ASCII.GetBytes(string.Concat(lines)));
			Assert.Equal(2, parsed.GetArrayLength());
		}

		[Fact]
		public async Task License_ReportsMissingLicenseAndRefusesBadOne()
		{
			using var client = await LoggedInAsync();
			var license = await client.JsonAsync(HttpMethod.Get, "License/Get");
			// The fresh data folder holds no license, so an error text is reported rather than
			// thrown.
			Assert.False(string.IsNullOrEmpty(license.GetProperty("error").GetString()));

			var update = await client.SendAsync(HttpMethod.Post, "License/Update", new { license = "not a license" });
			Assert.Equal(HttpStatusCode.BadRequest, update.StatusCode);
			var pro = await client.SendAsync(HttpMethod.Post, "License/SwitchToPro", new { license = "not a license" });
			Assert.Equal(HttpStatusCode.BadRequest, pro.StatusCode);
		}

		[Fact]
		public async Task Log_ListsDatesAndReturnsServerLog()
		{
			using var client = await LoggedInAsync();
			var logs = ConfigPaths.ResolveInAppDirectory("logs");
			Directory.CreateDirectory(logs);
			// The date in the file name is what GetDates lists and what GetLog's date parameter
			// selects.
			File.WriteAllText(Path.Combine(logs, "pritemex-server-20240131.log"), "server started");

			var dates = await client.JsonAsync(HttpMethod.Get, "Log/GetDates?logType=Server");
			Assert.Contains(dates.EnumerateArray(), d => d.GetDateTime() == new DateTime(2024, 1, 31));
			var log = await client.SendAsync(HttpMethod.Get, "Log/GetLog?logType=Server&date=2024-01-31");
			Assert.Equal("server started", await log.Content.ReadAsStringAsync());
		}

		[Fact]
		public async Task Service_ReportsStatus()
		{
			using var client = await LoggedInAsync();
			var response = await client.SendAsync(HttpMethod.Get, "Service/Status");
			Assert.Equal(HttpStatusCode.OK, response.StatusCode);
		}

		[Fact]
		public async Task AppStatus_AndCustomization_AnswerBeforeLogin()
		{
			// No login here: both endpoints must answer a client that has none.
			using var client = new AdminWebClient(_host.Port);
			var status = await client.JsonAsync(HttpMethod.Get, "AppStatus/GetStatus");
			Assert.Equal("OK", status.GetProperty("configStatus").ToString());

			var customization = await client.JsonAsync(HttpMethod.Get, "Api/Customization");
			Assert.Equal(JsonValueKind.Object, customization.ValueKind);
		}
	}
}
