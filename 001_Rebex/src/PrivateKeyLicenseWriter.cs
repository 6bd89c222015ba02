using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Bson;
using System.Collections.Generic;

/// <summary>
/// Writes a licence as "#" comment lines followed by two "&gt;&gt;" blocks: the BSON payload, then
/// its signature. LicenseReader expects the blocks in this order.
/// </summary>
internal class PrivateKeyLicenseWriter
{
	private readonly PrivateKeyInfo _privateKeyInfo;


	/// <summary>
	/// Constructs a <see cref="PrivateKeyLicenseWriter"/> using the specified private key info.
	/// </summary>
	/// <param name="pki">Private key.</param>
	public PrivateKeyLicenseWriter(PrivateKeyInfo pki)
	{
		if (pki == null)
		{
			throw new ArgumentNullException(nameof(pki));
		}

		_privateKeyInfo = pki;
	}

	/// <summary>
	/// Constructs a <see cref="PrivateKeyLicenseWriter"/> by reading private key info out of the specified stream.
	/// </summary>
	/// <param name="s">Stream to read.</param>
	/// <param name="password">Stream password.</param>
	public PrivateKeyLicenseWriter(Stream s, string password = null)
	{
		// The password is needed only for encrypted key data.
		_privateKeyInfo = new PrivateKeyInfo();
		_privateKeyInfo.Load(s, password);
	}

	/// <summary>
	/// Constructs a <see cref="PrivateKeyLicenseWriter"/> by reading private key info out of the specified buffer.
	/// </summary>
	/// <param name="buffer">Buffer to read.</param>
	/// <param name="password">Buffer password.</param>
	public PrivateKeyLicenseWriter(byte[] buffer, string password = null)
	{
		using (var ms = new MemoryStream(buffer))
		{
			_privateKeyInfo = new PrivateKeyInfo();
			_privateKeyInfo.Load(ms, password);
		}
	}

	/// <summary>
	/// Constructs a <see cref="PrivateKeyLicenseWriter"/> by reading private key info out of the specified file data.
	/// </summary>
	/// <param name="filePath">Path to the file to read.</param>
	/// <param name="password">File password.</param>
	public PrivateKeyLicenseWriter(string filePath, string password = null)
	{
		_privateKeyInfo = new PrivateKeyInfo();
		_privateKeyInfo.Load(filePath, password);
	}

	public void WriteTo(object userData, TextWriter writer, params string[] comments)
	{
		byte[] licenseBson = CreateLicenseBson(userData);
		byte[] signature = CreateSignature(licenseBson);
		// Each comment is split on CR and LF and empty lines are dropped, so a multi-line comment
		// cannot break out of its "# " prefix.
		foreach (string comment in comments.SelectMany(c => c.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)))
		{
			writer.Write("# ");
			writer.WriteLine(comment);
		}

		// ---------- start of key 1 ----------
		WriteKey(licenseBson, writer);

		// ---------- start of key 2 ----------
		WriteKey(signature, writer);
	}

	/// <summary>
	/// Each block starts with a "&gt;&gt;" line. The reader splits on '&gt;', and Base64 never
	/// contains '&gt;', so the block text cannot cut itself short.
	/// </summary>
	private void WriteKey(byte[] key, TextWriter writer)
	{
		const int lineLength = 76;

		string licenseKey = Convert.ToBase64String(key);

		writer.WriteLine(">>");
		for (int i = 0; i < licenseKey.Length; i += lineLength)
		{
			// 76 characters per line; for example, 200 characters give lines of 76, 76 and 48.
			writer.WriteLine((i + lineLength < licenseKey.Length) ? licenseKey.Substring(i, lineLength) : licenseKey.Substring(i));
		}
	}

	public void WriteToStream(object userData, Stream license, params string[] comments)
	{
		// Disposing the writer also closes the caller's stream.
		using (var licWriter = new StreamWriter(license))
		{
			WriteTo(userData, licWriter, comments);
		}
	}

	public string SerializeToString(object userData, params string[] comments)
	{
		using (var licWriter = new StringWriter())
		{
			WriteTo(userData, licWriter, comments);
			// Read inside the using block, after WriteTo has written everything.
			return licWriter.ToString();
		}
	}

	private static byte[] CreateLicenseBson(object userData)
	{
		if (userData == null) throw new ArgumentNullException(nameof(userData));

		// userData is wrapped under DataKey because BSON needs a document at the root. The reader
		// unwraps the same key.
		var root = new Dictionary<string, object>();
		root.Add(LicenseReader.DataKey, userData);
		using (var ms = new MemoryStream())
		{
			using (var bw = new BsonDataWriter(ms))
			{
				CreateSerializer().Serialize(bw, root);
			}

			return ms.ToArray();
		}
	}

	/// <summary>
	/// The signature covers the exact BSON bytes that are written out, and these are what the
	/// reader verifies.
	/// </summary>
	private byte[] CreateSignature(byte[] buffer)
	{
		using (var lis = new CryptoProvider())
		{
			lis.ImportPrivateKey(_privateKeyInfo);
			return lis.Sign(buffer);
		}
	}

	/// <summary>
	/// Shared with the reader so that Version values serialize and deserialize the same way on both
	/// sides.
	/// </summary>
	internal static JsonSerializer CreateSerializer()
	{
		var serializer = new JsonSerializer();
		serializer.Converters.Add(new VersionConverter());
		return serializer;
	}
}
