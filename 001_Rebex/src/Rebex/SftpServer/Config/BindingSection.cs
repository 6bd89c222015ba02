/*
 * Holds the address and port the server listens on and turns them into IP endpoints. Validate
 * calls EndPoints and reports an error against the ipAddress field if the text can't be parsed or
 * resolved, or if it resolves to no addresses.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net;
using System.Text.Json.Serialization;
using YamlDotNet.Serialization;

namespace Rebex.SftpServer.Config
{
	public class BindingSection : IValidatableObject
	{
		private const string IPAddressFieldName = "ipAddress";

		[JsonPropertyName(IPAddressFieldName)]
		[YamlMember(Alias = IPAddressFieldName)]
		public string IPAddressString { get; set; } = "0.0.0.0";

		/// <summary>
		/// The accepted ports are 1 through 65534.
		/// </summary>
		[Range(1, ushort.MaxValue - 1)]
		public int Port { get; set; } = 22;

		public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
		{
			var results = new List<ValidationResult>();
			try
			{
				var endPoints = EndPoints();
				if (endPoints.Length == 0)
				{
					results.Add(new ValidationResult($"Cannot resolve endpoints for '{IPAddressString}'.", new[] { IPAddressFieldName }));
				}
			}
			catch
			{
				results.Add(new ValidationResult($"Cannot parse IP address or resolve host name '{IPAddressString}'.", new[] { IPAddressFieldName }));
			}
			return results;
		}

		public IPEndPoint[] EndPoints()
		{
			if (IPAddress.TryParse(IPAddressString, out var address))
			{
				return new IPEndPoint[] { new IPEndPoint(address, Port) };
			}

			// A literal IP address skips DNS. A host name is resolved by blocking on the async
			// lookup, and each returned address gets its own endpoint on the same Port.
			var hostEntry = System.Net.Dns.GetHostEntryAsync(IPAddressString).Result;
			var endPoints = hostEntry.AddressList.Select(a => new IPEndPoint(a, Port)).ToArray();
			return endPoints;
		}
	}
}
