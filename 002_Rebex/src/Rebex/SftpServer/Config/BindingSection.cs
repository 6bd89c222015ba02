/*
 * Holds one listening address and port for the server. The address may be an IP literal or a host
 * name, and EndPoints resolves it into socket endpoints. Validate calls EndPoints and reports an
 * address that cannot be parsed or resolved against the "ipAddress" field.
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

		[JsonPropertyName("ipAddress")]
		[YamlMember(Alias = "ipAddress")]
		public string IPAddressString { get; set; } = "0.0.0.0";

		[Range(1, 65534)]
		public int Port { get; set; } = 22;

		public IPEndPoint[] EndPoints()
		{
			if (IPAddress.TryParse(IPAddressString, out var ipAddress))
			{
				// Address is an IP address
				return new[] { new IPEndPoint(ipAddress, Port) };
			}
			else
			{
				// Address is a host name
				var taskGetHostEntry = Dns.GetHostEntryAsync(IPAddressString);
				taskGetHostEntry.Wait();
				var hostEntry = taskGetHostEntry.Result;

				return hostEntry.AddressList.Select(a => new IPEndPoint(a, Port)).ToArray();
			}
		}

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
	}
}
