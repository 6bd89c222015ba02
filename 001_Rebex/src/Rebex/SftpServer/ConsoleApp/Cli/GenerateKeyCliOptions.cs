using System.ComponentModel.DataAnnotations;
using Rebex.CmdParse;
using Rebex.SftpServer.Cli;

namespace Rebex.SftpServer.ConsoleApp.Cli
{
	[Verb("keygen")]
	public class GenerateKeyCliOptions : VerbOptionsBase
	{
		/// <summary>
		/// This list is joined into the validation pattern below, so adding an algorithm here also
		/// allows it on the command line.
		/// </summary>
		private const string AllowedAlgorithms = "rsa|dsa|ed25519|ecdsa";

		/// <inheritdoc />
		public override string ManPageFileName => "pritemex-keygen";

		/// <summary>
		/// Gets or sets the host key path.
		/// </summary>
		[Value("path", 0, Required = false)]
		public string Path { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether to create all algorithm host keys.
		/// </summary>
		[Option("all")]
		public bool All { get; set; }

		/// <summary>
		/// Gets or sets the algorithm used to generate the host key.
		/// </summary>
		[RegularExpression("^(" + AllowedAlgorithms + ")$")]
		[Option('t', "type")]
		public string Algorithm { get; set; } = "rsa";

		/// <summary>
		/// Gets or sets the key size in bits.
		/// </summary>
		[Option('b', "bits")]
		public int KeySize { get; set; } = 0;
	}
}
