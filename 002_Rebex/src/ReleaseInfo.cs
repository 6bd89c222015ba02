/*
 * Immutable date and product version that the license Check methods compare a license against.
 */
using System;

public class ReleaseInfo
{
	public ReleaseInfo(DateTime today, Version productVersion)
	{
		this.Today = today;
		this.ProductVersion = productVersion;
	}

	public DateTime Today { get; }
	public Version ProductVersion { get; }
}
