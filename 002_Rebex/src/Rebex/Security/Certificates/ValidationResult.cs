using System;
using System.ComponentModel;

namespace Rebex.Security.Certificates
{
	/// <summary>
	/// Certificate validation result. Provides information such as validity of validated certificate
	/// and detailed validation result.
	/// </summary>
	[Serializable]
	public class ValidationResult
	{
		/// <summary>
		/// Stored as long so flags merged from several checks fit before the cast to
		/// ValidationStatus.
		/// </summary>
		private long _status;
		private bool _valid;
		private int _errorCode;

		/// <summary>
		/// Gets detailed validation status.
		/// </summary>
		/// <value>Detailed validation status.</value>
		public ValidationStatus Status => (ValidationStatus)_status;

		/// <summary>
		/// Gets the information whether the certificate is valid or not.
		/// </summary>
		/// <value><c>true</c> if the certificate is valid; otherwise, <c>false</c>.</value>
		/// <remarks>
		/// <para>If you require more detailed validation information, check the <see cref="Status"/>
		/// property.</para>
		/// </remarks>
		public bool Valid => _valid;

		/// <summary>
		/// <para>Deprecated. Use property NativeErrorCode instead.</para>
		/// </summary>
		[Browsable(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Obsolete("ErrorCode property has been deprecated and will be removed. Use NativeErrorCode instead.", true)]
		public int ErrorCode => 0;

		/// <summary>
		/// Gets validation error returned by object implementing validation.
		/// </summary>
		public int NativeErrorCode => _errorCode;

		/// <summary>
		/// Internal constructor taking the raw status and native code; the public one derives
		/// validity from a zero status.
		/// </summary>
		internal ValidationResult(bool valid, long status, int errorCode)
		{
			_valid = valid;
			_status = status;
			_errorCode = errorCode;
		}

		/// <summary>
		/// Initializes an instance of <see cref="ValidationResult"/> class.
		/// </summary>
		/// <param name="status">Detailed validation status.</param>
		public ValidationResult(ValidationStatus status)
			: this(status == 0, (long)status, 0)
		{
		}

		/// <summary>
		/// Combines another check into this result: validity can only drop from true to false, and
		/// status flags accumulate by OR, so no earlier failure is lost.
		/// </summary>
		internal void Merge(bool valid, long status)
		{
			_valid &= valid;
			_status |= status;
		}
	}
}
