/// <summary>
/// Hands out the parts a provider is made of, by their type; null when it has none of that type.
/// (Declared in Interfaces.cs too, which stays out of the build.)
/// </summary>
internal interface IInstanceFactory
{
    T Create<T>() where T : class;
}
