/// <summary>
/// Immutable flag holder whose WithValue reuses this instance unless the requested flag differs.
/// </summary>
internal class ChildCollection {
  public ChildCollection(bool value) {
    Value = value;
  }

  public bool Value { get; }

  public ChildCollection WithValue(bool value) {
    if (Value != value) return new ChildCollection(value);
    return this;
  }
}
