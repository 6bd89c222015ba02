/*
 * Two pointer-sized slots in a native block; IsEmpty is true only when both slots are zero.
 */
using System;

internal abstract class PointerPair : NativeBlock
{
	public PointerPair()
		: base(IntPtr.Size * 2)
	{
		// Starting both slots at zero makes a new pair read as empty.
		ClearPointers();
	}

	public bool IsEmpty
	{
		get
		{
			IntPtr chunks = dmn(0);
			IntPtr count = dmn(IntPtr.Size);
			return chunks == IntPtr.Zero && count == IntPtr.Zero;
		}
	}

	public void ClearPointers()
	{
		dmm(0, IntPtr.Zero);
		dmm(IntPtr.Size, IntPtr.Zero);
	}
}

/// <summary>
/// Adds nothing to PointerPair.
/// </summary>
internal class PointerPairOne : PointerPair
{
	public PointerPairOne()
	{
	}
}

internal class PointerPairTwo : PointerPair
{
	public PointerPairTwo()
	{
	}
}
