/// <summary>
/// Values are untyped objects, so callers cast what GetValue returns.
/// </summary>
internal interface IPropertyBag
{
    object GetValue(string name);

    void SetValue(string name, object value);
}
