/// <summary>
/// Only Verified is defined, so default(ItemType2) is Verified.
/// </summary>
internal enum ItemType2 : int
{
	Verified = 0,
}
