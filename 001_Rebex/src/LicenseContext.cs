using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security;

/// <summary>
/// Input data from client code for validating license
/// </summary>
public class LicenseContext
{
	/// <summary>
	/// Callers supply the date and version so checks do not read the clock themselves;
	/// ProLicense.Check uses both values, while the base and trial checks still read the system
	/// clock.
	/// </summary>
	public LicenseContext(DateTime today, Version productVersion)
	{
		this.CurrentDate = today;
		this.ApplicationVersion = productVersion;
	}

	public DateTime CurrentDate { get; }

	public Version ApplicationVersion { get; }
}
