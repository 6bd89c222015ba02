using System;
using Rebex.IO;

/// <summary>
/// A problem the transfer engine meets with one item: the error, the reactions that are possible and
/// the default one; a problem handler sets the reaction (and, to rename, the new name).
/// </summary>
internal class ProblemContext
{
	public ProblemContext(Exception error, TransferProblemType problemType, BatchProblemReactions defaultAction, BatchProblemReactions possibleActions)
	{
		Error = error;
		ProblemType = problemType;
		DefaultAction = defaultAction;
		PossibleActions = possibleActions | defaultAction;
		Reaction = defaultAction;
	}

	public Exception Error { get; private set; }

	public TransferProblemType ProblemType { get; private set; }

	public BatchProblemReactions DefaultAction { get; private set; }

	public BatchProblemReactions PossibleActions { get; private set; }

	public BatchProblemReactions Reaction { get; set; }

	public string NewName { get; set; }
}
