internal static class Defaults
{
}
