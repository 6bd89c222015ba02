namespace Rebex.SftpServer.Licensing
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Text;
	using System.ComponentModel.DataAnnotations;
	using System.Numerics;

	/// <summary>
	/// Base for all editions; Parse picks the concrete type from the Product name, and Issue signs
	/// whatever FullDescription returns.
	/// </summary>
	public abstract class LicenseData
	{
		/// <summary>
		/// Returns a human readable description of this license, if applicable.
		/// </summary>
		/// <returns>Human readable license information</returns>
		public abstract string FullDescription();

		/// <summary>
		/// Specifies when the license was issued
		/// </summary>
		public DateTime Issued { get; set; }

		/// <summary>
		/// The name of the product this license is created for.
		/// </summary>
		public string Product { get; set; }

		/// <summary>
		/// The version of the product this license was issued for.
		/// </summary>
		public Version Version { get; set; }

		/// <summary>
		/// The product name of the free edition.
		/// </summary>
		public const string ProductNameFreeEdition = "Pritemex SFTP Server Free Edition";

		/// <summary>
		/// The product name of the pro edition.
		/// </summary>
		public const string ProductNameProEdition = "Pritemex SFTP Server Pro Edition";

		/// <summary>
		/// The product name of the trial edition.
		/// </summary>
		public const string ProductNameTrialEdition = "Pritemex SFTP Server Trial Edition";

		/// <summary>
		/// List of all valid product names for this product.
		/// </summary>
		private static readonly string[] AllowedProductNames = new[] { ProductNameFreeEdition, ProductNameProEdition, ProductNameTrialEdition };

		/// <summary>
		/// Gets or sets a serialized license override.
		/// </summary>
		public static string LicenseOverride { get; set; }

		/// <summary>
		/// Attempts to deserialize license file from the specified location.
		/// </summary>
		/// <param name="licenseProbingPaths">Locations to look for existing license files.</param>
		/// <returns>License</returns>
		public static LicenseData Load(string[] licenseProbingPaths)
		{
			// When an override is set, the probing paths are never consulted, and a bad override
			// fails instead of falling back to a file.
			if (LicenseOverride != null)
			{
				return Parse(LicenseOverride);
			}

			foreach (var path in licenseProbingPaths)
			{
				// Paths are tried in order and the first existing file wins; a file that exists
				// but fails to parse throws rather than moving to the next path.
				if (File.Exists(path))
				{
					try
					{
						var serializedLicense = File.ReadAllText(path);
						return Parse(serializedLicense);
					}
					catch (FileNotFoundException)
					{
						// Covers a file removed between the existence check and the read.
						continue;
					}
				}
			}

			// Also reached when the path array is empty.
			throw new FileNotFoundException("License file not found in any probing location");
		}

		/// <summary>
		/// Parses the serialized license passed in as argument and return a license object.
		/// </summary>
		/// <param name="serializedLicense">Serialized license to parse.</param>
		/// <returns>A license instance</returns>
		public static LicenseData Parse(string serializedLicense)
		{
			byte[] readAllBytes;
			// The public key is an embedded resource, so verification needs no file on disk; a
			// missing resource throws before any parsing.
			using (var publicKeyStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Rebex.SftpServer.Licensing.masterkey.pub"))
			{
				if (publicKeyStream == null)
				{
					throw new InvalidOperationException();
				}

				// The key text is read as ASCII and passed on as raw bytes rather than decoded key
				// material.
				readAllBytes = Encoding.ASCII.GetBytes(new StreamReader(publicKeyStream).ReadToEnd());
				return Parse(serializedLicense, readAllBytes);
			}
		}

		/// <summary>
		/// Parses the serialized license passed in as argument and return a license object.
		/// </summary>
		/// <param name="serializedLicense">Serialized license to parse.</param>
		/// <param name="key">Public key.</param>
		/// <returns>A license instance</returns>
		/// <exception cref="FormatException">Thrown if the license could not be parsed.</exception>
		public static LicenseData Parse(string serializedLicense, byte[] key)
		{
			// The license is parsed twice: first as the minimal type only to read Product, then
			// again as the concrete edition type.
			var verifier = new LicenseReader(key);
			try
			{
				var minimalLicense = verifier.ParseLicense<LicenseDataMinimal>(serializedLicense);
				var product = minimalLicense.Product;

				LicenseData license;
				if (product == ProductNameFreeEdition)
				{
					license = verifier.ParseLicense<FreeLicense>(serializedLicense);
				}
				else if (product == ProductNameProEdition)
				{
					var proLicense = verifier.ParseLicense<ProLicense>(serializedLicense);
					// A zero end-of-support date is filled with one year after issue, so such
					// licenses pass the ProLicense.Check end-of-support check.
					if (proLicense.EndOfSupport == default(DateTime))
					{
						// 1.0 backward compatibility: EndOfSupport date was formerly set to Issued + 1 year, but that wasn't applied to legacy licenses
						proLicense.EndOfSupport = proLicense.Issued.AddYears(1);
					}

					license = proLicense;
				}
				else if (product == ProductNameTrialEdition)
				{
					license = verifier.ParseLicense<TrialLicense>(serializedLicense);
				}
				else
				{
					if (product == null)
					{
						throw new ArgumentException("Invalid license - product specification is missing.");
					}

					throw new ArgumentException("This is a license for " + minimalLicense.Product + ", which is not valid for this product.");
				}

				// A zero issue date means the field was absent from the serialized data.
				if (license.Issued == default(DateTime))
				{
					throw new ArgumentException("Invalid license - missing issue date.");
				}

				// Allows one day of clock skew; for example an issue time of 10:00 tomorrow is
				// rejected only once it is at least 24 hours after now.
				if (license.Issued >= DateTime.Now.AddDays(1))
				{
					throw new ArgumentException("Invalid license - issue date is in the future.");
				}

				return license;
			}
			catch (Exception ex)
			{
				// Every failure, including unknown product and date errors, reaches callers as
				// FormatException with the cause as inner exception.
				throw new FormatException("Unable to parse the license", ex);
			}
		}

		/// <summary>
		/// Checks if the serialized license argument can be deserialized to a license object without errors.
		/// </summary>
		/// <param name="serializedLicense">License to check.</param>
		/// <param name="license">License instance output parameter.</param>
		/// <returns>True if deserialization succeeded, false if it wasn't possible to deserialize the given license.</returns>
		public static bool TryParse(string serializedLicense, out LicenseData license)
		{
			// Swallows all exceptions, including a missing key resource, and reports them only as
			// false.
			try
			{
				license = Parse(serializedLicense);
				return true;
			}
			catch
			{
				license = null;
				return false;
			}
		}

		/// <summary>
		/// Checks this license instance for validity. Validity means a known product name, a product version and a license that is not from the future.
		/// </summary>
		/// <param name="context">License context</param>
		/// <exception cref="ValidationException">
		/// Thrown if the license is not applicable for this product or the license
		/// is not valid
		/// </exception>
		public virtual void Check(LicenseContext context)
		{
			// Compares exact, case-sensitive strings; a null Product is rejected here too.
			if (!AllowedProductNames.Contains(Product))
			{
				throw new ValidationException("The license is not applicable for this product.");
			}

			if (Version == null)
			{
				throw new ValidationException("This license does not contain product version.");
			}

			// Compares against midnight tomorrow, unlike Parse which uses the current time plus
			// one day.
			if (Issued > DateTime.Today.AddDays(1))
			{
				throw new ValidationException("This license is not valid.");
			}
		}

		/// <summary>
		/// Issues this license into an in-memory string using the specified key.
		/// </summary>
		/// <param name="key">The key bits</param>
		/// <returns>Issued license</returns>
		public string Issue(byte[] key)
		{
			// The description is written into the issued license as a comment.
			return Issue<string>(key, (issuer, comment) => issuer.SerializeToString(this, new[] { comment }));
		}

		/// <summary>
		/// Issues this license using the private master key stored in a provided file.
		/// </summary>
		/// <param name="masterKeyLocation">Location of the private master key file.</param>
		/// <returns>Issued license</returns>
		public string Issue(string masterKeyLocation)
		{
			return Issue<string>(masterKeyLocation, (issuer, comment) => issuer.SerializeToString(this, new[] { comment }));
		}

		/// <summary>
		/// Issues this license into the specified <see cref="Stream"/> using the provided master private key.
		/// </summary>
		/// <param name="masterKeyLocation">Master private key location</param>
		/// <param name="output">Output stream where the issued license is to be saved</param>
		public void Issue(string masterKeyLocation, Stream output)
		{
			// The stream overload has no result, so the generic parameter is unused and null is
			// returned.
			Issue<string>(masterKeyLocation, (issuer, comment) =>
			{
				issuer.WriteToStream(this, output, new[] { comment });
				return null;
			});
		}

		private T Issue<T>(byte[] key, Func<PrivateKeyLicenseWriter, string, T> creatorFunc)
		{
			var issuer = new PrivateKeyLicenseWriter(key, null);
			return Issue(issuer, creatorFunc);
		}

		private T Issue<T>(string masterKeyLocation, Func<PrivateKeyLicenseWriter, string, T> creatorFunc)
		{
			var issuer = new PrivateKeyLicenseWriter(masterKeyLocation, null);
			return Issue(issuer, creatorFunc);
		}

		/// <summary>
		/// Refuses to sign a license that Parse or Check would later reject for missing version,
		/// unknown product or zero issue date.
		/// </summary>
		private T Issue<T>(PrivateKeyLicenseWriter issuer, Func<PrivateKeyLicenseWriter, string, T> creatorFunc)
		{
			if (Version == null)
			{
				throw new InvalidOperationException("No version specified");
			}

			if (!AllowedProductNames.Contains(Product))
			{
				throw new InvalidOperationException("Invalid product name or product name missing: " + Product);
			}

			if (Issued == default(DateTime))
			{
				throw new InvalidOperationException("Issued field is not set");
			}

			return creatorFunc(issuer, FullDescription());
		}

		/// <summary>
		/// Returns a human-readable string version of this license, if applicable.
		/// </summary>
		/// <returns>Human-readable license information</returns>
		public override string ToString() => FullDescription();
	}
}
