using System.Security.Cryptography;
using System.IO;
using Rebex.Security.Cryptography.Pkcs;
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Bson;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;

internal class LicenseReader
{
	/// <summary>
	/// The root key under which the writer stores the data; both sides must agree on it.
	/// </summary>
	internal const string DataKey = "_";
	internal const string LineCommentPrefix = "//";
	internal const string HeaderMarker = ">>";

	private readonly PublicKeyInfo _publicKeyInfo;

	/// <summary>
	/// Constructs a <see cref="LicenseReader"/> using the specified public key info.
	/// </summary>
	/// <param name="pki">Public key info.</param>
	public LicenseReader(PublicKeyInfo pki)
	{
		if (pki == null)
		{
			throw new ArgumentNullException(nameof(pki));
		}

		_publicKeyInfo = pki;
	}

	/// <summary>
	/// Constructs a <see cref="LicenseReader"/> by reading public key info out of the specified stream.
	/// </summary>
	/// <param name="s">Stream to read.</param>
	public LicenseReader(Stream s) : this(new Rebex.Net.SshPublicKey(s))
	{
	}

	/// <summary>
	/// Constructs a <see cref="LicenseReader"/> by reading public key info out of the specified data.
	/// </summary>
	/// <param name="buffer">Buffer to read.</param>
	public LicenseReader(byte[] buffer) : this(new Rebex.Net.SshPublicKey(buffer))
	{
	}


	public T ParseLicense<T>(string yamlLicense)
	{
		// Captures the text after each ">>" up to the next '>' or the end. Line breaks are kept,
		// and FromBase64String ignores that whitespace.
		const string lineRegex = @"(?<=\>\>)[^\>]+";
		var matches = Regex.Matches(yamlLicense, lineRegex, RegexOptions.Singleline);

		var keys = matches.Cast<Match>().Select(m => m.Value).Select(Convert.FromBase64String).ToArray();
		// Exactly two blocks are required, payload then signature. Invalid Base64 throws a
		// FormatException earlier.
		if (keys.Length != 2) throw new FormatException("License parsing failed. Invalid format.");
		byte[] bson = keys[0];
		byte[] signature = keys[1];

		//validate
		VerifySign(bson, signature);

		return DeserializeLicenseObject<T>(bson);
	}

	public T ReadLicense<T>(TextReader yamlLicenseContent)
	{
		string licenseText = yamlLicenseContent.ReadToEnd();

		return ParseLicense<T>(licenseText);
	}

	private static T DeserializeLicenseObject<T>(byte[] serialized)
	{
		if (serialized == null) throw new ArgumentNullException(nameof(serialized));
		using (var ms = new MemoryStream(serialized))
		using (var bsonReader = new BsonDataReader(ms))
		{
			// Throws KeyNotFoundException if DataKey is absent.
			return PrivateKeyLicenseWriter.CreateSerializer().Deserialize<IDictionary<string, T>>(bsonReader)[DataKey];
		}
	}

	private void VerifySign(byte[] data, byte[] signature)
	{
		using (var lis = new CryptoProvider())
		{
			lis.ImportPublicKey(_publicKeyInfo);
			// A failed check throws instead of returning false, so callers cannot ignore it.
			if (!lis.Verify(data, signature))
			{
				throw new System.ComponentModel.DataAnnotations.ValidationException("License validation failed.");
			}
		}
	}
}
