/// <summary>
/// A CNG block cipher in one chaining mode.
/// </summary>
internal interface IChainingModeProvider
{
}
