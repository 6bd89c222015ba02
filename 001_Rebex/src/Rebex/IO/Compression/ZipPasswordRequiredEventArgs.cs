namespace Rebex.IO.Compression
{
	using System;
	

	/// <summary>
	///	Provides information about and data for the <see cref="ZipArchive.PasswordRequired"/> event of the 
	/// <see cref="ZipArchive"/>.
	/// </summary>
	[Serializable()]
	public class ZipPasswordRequiredEventArgs : EventArgs
	{
		ArchivePasswordReason _reason;
		string _archiveItemPath;
		string _externalItemPath;
		string _password;
		ArchivePasswordActions _possibleActions;
		ArchivePasswordActions _action;


		// --- PROPERTIES ----------------------------------------------------------------

		/// <summary>
		/// Gets the reason why the password is requested.
		/// </summary>
		/// <value>
		/// The reason why the password is requested.
		/// </value>
		public ArchivePasswordReason Reason
		{
			get { return _reason; }
		}


		/// <summary>
		/// Gets the archive item path of the item for which the password is requested.
		/// </summary>
		/// <value>
		/// The archive item path of the item for which the password is requested.
		/// </value>
		public string ArchiveItemPath
		{
			get { return _archiveItemPath; }
		}


		/// <summary>
		/// Gets the external item path of the item for which the password is requested.
		/// </summary>
		/// <value>
		/// The external item path of the item for which the password is requested.
		/// </value>
		public string ExternalItemPath
		{
			get { return _externalItemPath; }
		}


		/// <summary>
		/// Gets or sets the password that is to be used to decrypt current data.
		/// </summary>
		/// <value>
		/// The password that is to be used to decrypt current data.
		/// </value>
		public string Password
		{
			get { return _password; }
			set { _password = value; }
		}


		/// <summary>
		/// Gets what actions are available to perform in the currently requested password state.
		/// </summary>
		/// <value>What actions are available to perform in the currently requested password state.</value>
		/// <remarks>
		/// It is not possible to set value for this property; it is always read-only and it represents
		/// the current state of the request.
		/// </remarks>
		public ArchivePasswordActions PossibleActions
		{
			get { return _possibleActions; }
		}
		

		/// <summary>
		/// Gets or sets the action that is to be performed for current item.
		/// </summary>
		/// <value>
		/// The action that is to be performed for current item.
		/// </value>
		/// <remarks>
		/// The default value is <see cref="ArchivePasswordActions.UsePassword"/>.
		/// Setting the value to an action that is not among the actions being currently <see cref="PossibleActions"/>
		/// will result in an exception of <see cref="InvalidOperationException"/> type thrown.
		/// You can use the <see cref="ZipPasswordRequiredEventArgs.IsActionPossible"/> method to
		/// determine whether the action is possible or not.
		/// </remarks>
		public ArchivePasswordActions Action
		{
			get { return _action; }
			set 
			{
				ArgumentValidator2.ValidatePasswordActions(value, "value");
				
				// Validation of the enum happens first, so an undefined value fails there before
				// the possibility check.
				if (IsActionPossible(value) == false)
					throw new InvalidOperationException(StringFormatter.Format("The specified action ({0}) cannot be selected in the current state. Use the PossibleActions property or the IsActionPossible method to determine whether an action is possible.", new object[] { value }));

				_action = value;
			}
		}




		// --- METHODS -------------------------------------------------------------------

		/// <summary>
		/// Gets a value indicating whether the specified action is possible to perform.
		/// </summary>
		/// <param name="action">The action to test for possibility.</param>
		/// <returns><b>true</b> if the action is possible, <b>false</b> otherwise.</returns>
		public bool IsActionPossible(ArchivePasswordActions action)
		{
			// All flags in the requested value must be allowed; a combined value fails if any one
			// flag is missing from the allowed set.
			return (action & _possibleActions) == action; 
		}




		// --- CONSTRUCTORS --------------------------------------------------------------

		internal ZipPasswordRequiredEventArgs(
			ArchivePasswordReason reason,
			string archiveItemPath, string externalItemPath, bool readOperationAllowed)
		{
			_reason = reason;
			_archiveItemPath = archiveItemPath;
			_externalItemPath = externalItemPath;

			// UsePassword is in every allowed set built below, so this default is always a legal
			// choice.
			_action = ArchivePasswordActions.UsePassword;

			// Skipping a single file is offered only when readOperationAllowed is false; otherwise
			// the handler can only supply a password or cancel.
			if (!readOperationAllowed)
				_possibleActions = ArchivePasswordActions.UsePassword | ArchivePasswordActions.SkipFile | ArchivePasswordActions.Cancel;
			else
				_possibleActions = ArchivePasswordActions.UsePassword | ArchivePasswordActions.Cancel;
		}
	}
}
