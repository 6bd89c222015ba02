/*
 * Holds one alert as a level, a description and the endpoint it came from, all fixed at
 * construction because the setters are private. The constructor validates the level and
 * description through TlsHelpers and refuses the default EndpointRole, so every built alert
 * carries a non-default source. Equality and the hash use all three values. ToString and
 * GetDescriptionName turn them into readable names through TlsHelpers.
 */
using System;

internal class Alert : IEquatable<Alert>
{
  private AlertLevel2 level;

  private AlertDescription3 description;

  private EndpointRole source;

  public AlertLevel2 Level
  {
    get
    {
      return level;
    }
    private set
    {
      level = value;
    }
  }

  public AlertDescription3 Description
  {
    get
    {
      return description;
    }
    private set
    {
      description = value;
    }
  }

  public EndpointRole Source
  {
    get
    {
      return source;
    }
    private set
    {
      source = value;
    }
  }

  public bool IsRemote()
  {
    return Source == EndpointRole.Remote;
  }

  public bool IsLocal()
  {
    return Source == EndpointRole.Local;
  }

  /// <summary>
  /// Alerts built without a source default to Local, which IsLocal treats as local.
  /// </summary>
  public Alert(AlertLevel2 level, AlertDescription3 description) : this(level, description, EndpointRole.Local)
  {
  }

  public Alert(AlertLevel2 level, AlertDescription3 description, EndpointRole source)
  {
    TlsHelpers.ValidateAlertLevel(level);
    TlsHelpers.ValidateAlertDescription(description);
    bool flag = source == default(EndpointRole);
    bool flag2 = flag;
    if (flag2)
      throw new ArgumentException("alertSource");
    Level = level;
    Description = description;
    Source = source;
  }

  public bool Equals(Alert other)
  {
    bool flag = other == null;
    bool flag2 = flag;
    bool result;
    if (flag2)
    {
      result = false;
    }
    else
    {
      bool flag3 = (object)this == other;
      if (flag3)
      {
        result = true;
      }
      else
      {
        // Alerts are equal only when level, description and source all match, so an alert read
        // from the peer never equals a locally raised one with the same level and description.
        bool flag4 = Level == other.Level;
        bool flag5 = flag4;
        if (flag5)
        {
          bool flag6 = Description == other.Description;
          bool flag7 = flag6;
          if (flag7)
          {
            return Source == other.Source;
          }
        }
        result = false;
      }
    }
    return result;
  }

  public override bool Equals(object obj)
  {
    bool flag = obj == null;
    bool flag2 = flag;
    bool result;
    if (flag2)
    {
      result = false;
    }
    else
    {
      bool flag3 = (object)this == obj;
      bool flag4 = flag3;
      if (flag4)
      {
        result = true;
      }
      else
      {
        // Requires the exact same runtime type, so a subclass instance never equals a plain Alert
        // through this overload.
        bool flag5 = obj.GetType() == this.GetType();
        bool flag6 = !flag5;
        if (!flag6)
        {
          return this.Equals((Alert)obj);
        }
        result = false;
      }
    }
    return result;
  }

  public override int GetHashCode()
  {
    // Example: level 2 and description 40 give 2 * 397 = 794, then 794 ^ 40 = 818, which is then
    // XORed with the source's integer value; equal alerts hash alike because the same three fields
    // are used.
    return ((int)(byte)Level * 397 ^ (int)(byte)Description) ^ (int)Source;
  }

  public string GetDescriptionName()
  {
    return TlsHelpers.GetAlertDescriptionName(Description);
  }

  public override string ToString()
  {
    return StringFormatter.Format("Alert:{0}, Level:{1}, Source:{2}", new object[]
    {
      TlsHelpers.GetAlertDescriptionName(Description),
      TlsHelpers.GetAlertLevelName(Level),
      TlsHelpers.GetEndpointRoleName(Source)
    });
  }
}
