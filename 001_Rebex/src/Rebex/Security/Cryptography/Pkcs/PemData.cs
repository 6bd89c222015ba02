using System;
using System.Security.Cryptography;
using System.Text;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// Reads and writes the PEM armor ("-----BEGIN label-----" and base64) around DER data.
	/// </summary>
	internal static class PemData
	{
		/// <summary>
		/// Gives the DER data inside the first PEM block with one of the labels, or the data itself
		/// when it is not PEM text (label is then null).
		/// </summary>
		public static byte[] Decode(byte[] data, params string[] labels) => Decode(data, labels, out _);

		public static byte[] Decode(byte[] data, string label1, string label2, out string label) => Decode(data, new[] { label1, label2 }, out label);

		public static byte[] Decode(byte[] data, string[] labels, out string label)
		{
			label = null;
			if (data.Length == 0 || data[0] == 0x30)
				return data;

			string text;
			try
			{
				text = new UTF8Encoding(false, true).GetString(data);
			}
			catch (DecoderFallbackException)
			{
				return data;
			}

			foreach (var l in labels)
			{
				string begin = "-----BEGIN " + l + "-----";
				int start = text.IndexOf(begin, StringComparison.Ordinal);
				if (start < 0)
					continue;
				start += begin.Length;
				int end = text.IndexOf("-----END " + l + "-----", start, StringComparison.Ordinal);
				if (end < 0)
					throw new CryptographicException("Unterminated PEM block.");
				var body = new StringBuilder();
				foreach (var line in text.Substring(start, end - start).Split('\n'))
				{
					var t = line.Trim();
					// headers such as "Proc-Type:" are not part of the base64 data
					if (t.Length == 0 || t.Contains(":"))
						continue;
					body.Append(t);
				}
				label = l;
				try
				{
					return Convert.FromBase64String(body.ToString());
				}
				catch (FormatException ex)
				{
					throw new CryptographicException("Invalid PEM data.", ex);
				}
			}
			return data;
		}

		public static string Encode(string label, byte[] der, int lineLength = 64)
		{
			var sb = new StringBuilder();
			sb.Append("-----BEGIN ").Append(label).Append("-----\n");
			var b64 = Convert.ToBase64String(der);
			for (int i = 0; i < b64.Length; i += lineLength)
				sb.Append(b64, i, Math.Min(lineLength, b64.Length - i)).Append('\n');
			sb.Append("-----END ").Append(label).Append("-----\n");
			return sb.ToString();
		}
	}
}
