/// <summary>
/// A socket that can be polled for readable data.
/// </summary>
internal interface ISelectable
{
	/// <summary>Waits up to the given number of microseconds for data to read.</summary>
	bool Poll(int microSeconds);
}
