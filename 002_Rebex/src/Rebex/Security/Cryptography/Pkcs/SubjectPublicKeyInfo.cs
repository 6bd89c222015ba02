using System;
using System.ComponentModel;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// [This class has been deprecated. Use the <see cref="PublicKeyInfo"/> class instead]
	/// Specifies the public key information of a classic signed data content.
	/// </summary>
	[Serializable]
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Browsable(false)]
	public class SubjectPublicKeyInfo : PublicKeyInfo
	{
		/// <summary>
		/// [This constructor has been deprecated. Use the <see cref="PublicKeyInfo()"/> class instead]
		/// </summary>
		[Obsolete("This class has been deprecated and will be removed. Use PublicKeyInfo class instead.", true)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Browsable(false)]
		public SubjectPublicKeyInfo()
		{
		}

		/// <summary>
		/// This overload is not marked obsolete, so library code can create instances without the
		/// compile error that the obsolete public constructors raise. The flag is ignored and only
		/// gives the overload its own signature.
		/// </summary>
		internal SubjectPublicKeyInfo(bool defaultConstructor)
		{
		}

		/// <summary>
		/// [This constructor has been deprecated. Use the <see cref="PublicKeyInfo.PublicKeyInfo(RSAParameters)"/> class instead]
		/// </summary>
		[Obsolete("This class has been deprecated and will be removed. Use PublicKeyInfo class instead.", true)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Browsable(false)]
		public SubjectPublicKeyInfo(RSAParameters rsaKeyInfo)
			: base(rsaKeyInfo)
		{
		}

		/// <summary>
		/// [This constructor has been deprecated. Use the <see cref="PublicKeyInfo.PublicKeyInfo(DSAParameters)"/> class instead]
		/// </summary>
		[Obsolete("This class has been deprecated and will be removed. Use PublicKeyInfo class instead.", true)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Browsable(false)]
		public SubjectPublicKeyInfo(DSAParameters dsaKeyInfo)
			: base(dsaKeyInfo)
		{
		}
	}
}
