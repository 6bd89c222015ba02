/// <summary>
/// Builds <see cref="Optional{T}"/> values: one that holds a value, or the empty one.
/// </summary>
internal static class MaybeFactory
{
	public static Optional<T> Some<T>(T value) => new Optional<T>(value);

	public static Optional<T> Create<T>(T value) => Some(value);

	/// <summary>A null reference gives the empty value, anything else a value that holds it.</summary>
	public static Optional<T> From<T>(T value) => value == null ? Optional<T>.None : Some(value);

	public static Optional<T> None<T>() => Optional<T>.None;

	public static Optional<T> Empty<T>() => None<T>();
}
