/// <summary>
/// State of an open archive's items: as read or created, changed by a delete or move, or active once
/// an operation has laid the entries out.
/// </summary>
internal enum ItemState : int
{
	Created = 0,
	Changed = 1,
	Modified = Changed,
	Active = 2,
}
