/// <summary>
/// Declares an internal class with no fields, methods, constructors or base type.
/// </summary>
internal class FileSystemOptions
{
}
