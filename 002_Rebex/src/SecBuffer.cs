/*
 * Pairs a native handle with an element size; the size starts at zero.
 */
using System;

internal struct SecBuffer
{
	int _size;
	int _elementSize;
	IntPtr _handle;

	public SecBuffer(IntPtr handle, int elementSize)
	{
		_size = 0;
		_elementSize = elementSize;
		_handle = handle;
	}
}
