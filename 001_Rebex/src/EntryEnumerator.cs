using System;

/// <summary>
/// An open directory listing; NextItem is called repeatedly and returns null at the end.
/// </summary>
internal interface EntryEnumerator : IItemEnumerator
{
	ItemInfo NextItem();
}
