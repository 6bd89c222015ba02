internal class ChangeArgs<T>
{
}
