using System;

/// <summary>
/// The file server action that asks for authorization. The second name of each value is the one
/// the access checks use: a file rename is reported as OpenFile and DeleteFile, a directory
/// rename as CreateDirectory and DeleteDirectory, and a copy as two OpenFile actions.
/// </summary>
public enum FileSystemHandler : int
{
	OpenDirectory = 1,
	GetChildren = OpenDirectory,
	OpenFile = 2,
	GetItem = OpenFile,
	CreateDirectory = 3,
	CreateItem = CreateDirectory,
	DeleteDirectory = 4,
	DeleteItem = DeleteDirectory,
	DeleteFile = 5,
	RenameItem = DeleteFile,
	GetItemInfo = 8,
	ReadContent = GetItemInfo,
	SetItemInfo = 9,
	WriteContent = SetItemInfo,
}
