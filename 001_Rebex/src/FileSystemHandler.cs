using System;
using System.ComponentModel;

/// <summary>
/// File server actions. Each value has the name the file system wrapper raises it under and the
/// name the authorizer checks it under.
/// </summary>
public enum FileSystemHandler
{
	OpenFile = 1,
	GetItem = 1,
	OpenDirectory = 2,
	ReadContent = 2,
	CreateDirectory = 3,
	CreateItem = 3,
	DeleteFile = 4,
	DeleteItem = 4,
	DeleteDirectory = 5,
	RenameItem = 5,
	[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
	[Obsolete("CopyFile action is no longer used. It is now reported as two respective OpenFile actions.", false)]
	CopyFile = 6,
	[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
	[Obsolete("Rename action is no longer used. File rename/move action is reported as OpenFile/DeleteFile actions, Directory rename/move is reported as CreateDirectory/DeleteDirectory actions.", false)]
	Rename = 7,
	GetItemInfo = 8,
	GetChildren = 8,
	SetItemInfo = 9,
	WriteContent = 9,
}
