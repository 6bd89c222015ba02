/*
 * Alert value holding level, description and the endpoint that raised it, checked on construction
 * and set only there. Equality compares all three fields, so the same alert from local and remote
 * sources is not equal. ToString uses readable names for each field.
 */
using System;

internal class TlsAlert2 : IEquatable<TlsAlert2>
{
	/// <summary>
	/// The two-argument form marks the alert local; AlertReader uses the three-argument form to
	/// mark decoded alerts remote.
	/// </summary>
	public TlsAlert2(AlertLevel level, AlertDescription3 description) : this(level, description, Endpoint.Local)
	{
	}

	public TlsAlert2(AlertLevel level, AlertDescription3 description, Endpoint alertSource)
	{
		TlsValueHelpers.ValidateAlertLevel(level);
		TlsValueHelpers.ValidateAlertDescription(description);
		// None is rejected as a source.
		if (alertSource == Endpoint.None) throw new ArgumentException(nameof(alertSource));
		Level = level;
		Description = description;
		Source = alertSource;
	}

	public AlertLevel Level { get; private set; }

	public AlertDescription3 Description { get; private set; }

	public Endpoint Source { get; private set; }

	public bool IsRemote() => Source == Endpoint.Remote;

	public bool IsLocal() => Source == Endpoint.Local;

	public bool Equals(TlsAlert2 other)
	{
		if ((other == null ? false : true) == false)
		{
			return false;
		}

		if (this == other) return true;
		if (Level != other.Level) return false;
		if (Description != other.Description) return false;
		return Source == other.Source;
	}

	public override bool Equals(object obj)
	{
		if ((obj == null ? false : true) == false)
		{
			return false;
		}

		if (this == obj) return true;
		// Exact type match, so an instance of a derived type never equals a base instance here.
		if (obj.GetType() != GetType()) return false;
		return Equals((TlsAlert2)obj);
	}

	/// <summary>
	/// Example: Level 2, Description 40, Source 1 gives 2*397=794, 794^40=818, 818^1=819.
	/// </summary>
	public override int GetHashCode() => (byte)Level * 397 ^ (byte)Description ^ (int)Source;

	public string GetDescriptionName() => TlsValueHelpers.GetAlertDescriptionName(Description);

	public override string ToString() => StringFormatter.Format("Alert:{0}, Level:{1}, Source:{2}", new object[] { TlsValueHelpers.GetAlertDescriptionName(Description), TlsValueHelpers.GetAlertLevelName(Level), TlsValueHelpers.GetEndpointName(Source) });
}
