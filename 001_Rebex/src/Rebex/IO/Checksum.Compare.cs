using System;

namespace Rebex.IO
{
	public partial struct Checksum
	{
		/// <summary>
		/// Orders by algorithm, then by length, then byte by byte; anything that is not a
		/// Checksum sorts after every Checksum.
		/// </summary>
		public int CompareTo(object obj)
		{
			if (!(obj is Checksum))
				return -1;
			Checksum other = (Checksum)obj;
			if (_algorithm != other._algorithm)
				return ((int)_algorithm).CompareTo((int)other._algorithm);
			byte[] a = _checksum ?? new byte[0];
			byte[] b = other._checksum ?? new byte[0];
			if (a.Length != b.Length)
				return a.Length.CompareTo(b.Length);
			for (int i = 0; i < a.Length; i++)
			{
				if (a[i] != b[i])
					return a[i].CompareTo(b[i]);
			}
			return 0;
		}
	}
}
