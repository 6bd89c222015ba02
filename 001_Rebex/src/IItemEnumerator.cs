using System;

/// <summary>
/// What open file handles and directory listings share: applying item info and closing.
/// </summary>
internal interface IItemEnumerator
{
	/// <summary>
	/// Closes the handle; <paramref name="completed"/> is false when the transfer was cut short.
	/// </summary>
	void Close(bool completed);

	void SetItemInfo(ItemInfo info);
}
