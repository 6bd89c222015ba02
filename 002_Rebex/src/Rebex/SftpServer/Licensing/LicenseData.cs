using System;
using System.IO;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Linq;

namespace Rebex.SftpServer.Licensing
{
	/// <summary>
	/// Provides license metadata
	/// </summary>
	public abstract class LicenseData
	{
		/// <summary>
		/// Check and Issue both use this list; a new edition needs its name added here as well as a
		/// branch in Parse.
		/// </summary>
		private static readonly string[] AllowedProductNames =
		{
			ProductNameFreeEdition,
			ProductNameProEdition,
			ProductNameTrialEdition
		};

		/// <summary>
		/// Signature of the free edition of Pritemex SFTP Server
		/// </summary>
		public const string ProductNameFreeEdition = "Pritemex SFTP Server Free Edition";

		/// <summary>
		/// Signature of the pro edition of Pritemex SFTP Server
		/// </summary>
		public const string ProductNameProEdition = "Pritemex SFTP Server Pro Edition";

		/// <summary>
		/// Signature of the trial edition of Pritemex SFTP Server
		/// </summary>
		public const string ProductNameTrialEdition = "Pritemex SFTP Server Trial Edition";

		/// <summary>
		/// Converts license data to a human-readable string.
		/// </summary>
		public abstract string FullDescription();

		/// <summary>
		/// Gets or sets "issue" date specified in the license.
		/// </summary>
		public DateTime Issued { get; set; }

		/// <summary>
		/// Gets or sets product name specified in the license.
		/// </summary>
		public string Product { get; set; } = null!;

		/// <summary>
		/// Gets or sets product version specified in the license.
		/// </summary>
		public Version Version { get; set; } = null!;

		public static string? LicenseOverride { get; set; } = null;

		/// <summary>
		/// Loads license data from license file.
		/// If <see cref="LicenseOverride"/> is set, then that is used instead of license files.
		/// </summary>
		/// <param name="licenseProbingPaths">Paths where license file is searched for.</param>
		/// <exception cref="FileNotFoundException">License file not found in any probing location</exception>
		/// <returns>Returns loaded license or throws an exception.</returns>
		public static LicenseData Load(string[] licenseProbingPaths)
		{
			// When set, the override wins over every probing path and the file system is never
			// touched.
			if (LicenseOverride != null)
				return Parse(LicenseOverride);

			// Paths are tried in order and the first existing file is returned; a file that fails
			// to parse throws a FormatException out of the loop rather than falling through to the
			// next path.
			foreach (var path in licenseProbingPaths)
			{
				if (!File.Exists(path))
					continue;

				// Only FileNotFoundException is swallowed here, which covers a file removed
				// between the existence check and the read.
				try
				{
					string serializedLicense = File.ReadAllText(path);

					return Parse(serializedLicense);
				}
				catch (FileNotFoundException)
				{
				}
			}

			// This is also reached when the path array is empty.
			throw new FileNotFoundException("License file not found in any probing location");
		}

		/// <summary>
		/// Parses license data.
		/// </summary>
		/// <param name="serializedLicense">Serialized license.</param>
		/// <returns>Returns instance of license data</returns>
		public static LicenseData Parse(string serializedLicense)
		{
			byte[] keyBytes;

			// The verification key is read from a manifest resource, so the resource name must
			// match the assembly's embedded resource exactly.
			using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(@"Rebex.SftpServer.Licensing.masterkey.pub"))
			{
				if (stream == null)
				{
					// A missing resource is an error in the build, not in the license.
					throw new InvalidOperationException();
				}

				StreamReader sr = new StreamReader(stream);
				keyBytes = Encoding.ASCII.GetBytes(sr.ReadToEnd());
			}

			return Parse(serializedLicense, keyBytes);
		}

		public static LicenseData Parse(string serializedLicense, byte[] key)
		{
			var deserializer = new LicenseDeserializer(key);
			try
			{
				// The first pass reads only the minimal fields to learn the product name, then the
				// license is deserialized again as the matching edition type.
				LicenseData license = deserializer.Deserialize<LicenseDataMinimal>(serializedLicense);
				string product = license.Product;

				if (product == ProductNameFreeEdition)
				{
					license = deserializer.Deserialize<FreeLicense>(serializedLicense);
				}
				else if (product == ProductNameProEdition)
				{
					var proLicense = deserializer.Deserialize<ProLicense>(serializedLicense);
					if (proLicense.EndOfSupport == default)
					{
						// A pro license without an end-of-support date gets one year of support
						// from its issue date, e.g. issued 2020-03-15 gives 2021-03-15.
						proLicense.EndOfSupport = proLicense.Issued.AddYears(1);
					}

					license = proLicense;
				}
				else if (product == ProductNameTrialEdition)
				{
					license = deserializer.Deserialize<TrialLicense>(serializedLicense);
				}
				else if (product == null)
				{
					throw new ArgumentException("Invalid license - product specification is missing.");
				}
				else
				{
					throw new ArgumentException("This is a license for " + license.Product + ", which is not valid for this product.");
				}

				if (license.Issued == default)
					throw new ArgumentException("Invalid license - missing issue date.");

				// add one day to compensate for time zone differences
				if (license.Issued >= DateTime.Now.AddDays(1))
					throw new ArgumentException("Invalid license - issue date is in the future.");

				return license;
			}
			catch (Exception ex)
			{
				throw new FormatException("Unable to parse the license", ex);
			}
		}

		/// <summary>
		/// Tries to parse license data without any exception being thrown.
		/// </summary>
		public static bool TryParse(string serializedLicense, out LicenseData license)
		{
			try
			{
				license = LicenseData.Parse(serializedLicense);
				return true;
			}
			catch
			{
				license = null;
				return false;
			}
		}

		/// <summary>
		/// Performs basic checks shared among all licenses.
		/// </summary>
		public virtual void Check(ReleaseInfo context)
		{
			if (!AllowedProductNames.Contains(Product))
				throw new ValidationException("The license is not applicable for this product.");

			if (Version == null)
				throw new ValidationException("This license does not contain product version.");

			// Issue dates up to one day ahead of today are accepted, matching the margin used in
			// Parse.
			if (Issued > DateTime.Today.AddDays(1))
				throw new ValidationException("This license is not valid.");
		}

		/// <summary>
		/// Serializes this license.
		/// </summary>
		/// <param name="key">Key used to sign the license.</param>
		/// <returns>Returns serialized license.</returns>
		public string Issue(byte[] key)
		{
			return Issue(key, (issuer, comment) => issuer.ToPemString(this, new[] { comment }));
		}

		/// <summary>
		/// Serializes this license.
		/// </summary>
		/// <param name="masterKeyLocation">Location of the key used to sign the license.</param>
		/// <returns>Returns serialized license.</returns>
		public string Issue(string masterKeyLocation)
		{
			return Issue(masterKeyLocation, (issuer, comment) => issuer.ToPemString(this, new[] { comment }));
		}

		/// <summary>
		/// Serializes this license.
		/// </summary>
		/// <param name="masterKeyLocation">Location of the key used to sign the license.</param>
		/// <param name="output">Stream the serialized license is written to.</param>
		public void Issue(string masterKeyLocation, Stream output)
		{
			Issue<string>(masterKeyLocation,
				(issuer, comment) =>
				{
					issuer.WriteToStream(this, output, new[] { comment });
					// The output goes to the stream, so there is no string to return.
					return null;
				});
		}

		private T Issue<T>(byte[] key, Func<PrivateKeyPemWriter, string, T> creatorFunc)
		{
			var issuer = new PrivateKeyPemWriter(key, (string)null);
			return Issue(issuer, creatorFunc);
		}

		private T Issue<T>(string masterKeyLocation, Func<PrivateKeyPemWriter, string, T> creatorFunc)
		{
			var issuer = new PrivateKeyPemWriter(masterKeyLocation, (string)null);
			return Issue(issuer, creatorFunc);
		}

		/// <summary>
		/// The version, product name and issue date are checked before anything is signed, so an
		/// incomplete license is never serialized.
		/// </summary>
		private T Issue<T>(PrivateKeyPemWriter issuer, Func<PrivateKeyPemWriter, string, T> creatorFunc)
		{
			if (Version == null)
				throw new InvalidOperationException("No version specified");

			if (!AllowedProductNames.Contains(Product))
				throw new InvalidOperationException("Invalid product name or product name missing: " + Product);

			if (Issued == default)
				throw new InvalidOperationException("Issued field is not set");

			// The full description is passed to the writer as the single comment written with the
			// license.
			return creatorFunc(issuer, FullDescription());
		}

		public override string ToString()
		{
			return FullDescription();
		}
	}
}
