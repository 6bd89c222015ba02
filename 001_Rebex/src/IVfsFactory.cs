/// <summary>
/// Gives each object a name that no other object of the process gets.
/// </summary>
internal interface IVfsFactory
{
    string GetUniqueName<TImplementor>(TImplementor implementor);
}
