using System;

/// <summary>
/// Holds either a failure (<typeparamref name="TLeft"/>) or a value (<typeparamref name="TRight"/>);
/// Match runs the function for the one it holds.
/// </summary>
internal sealed class ErrorRouter<TLeft, TRight>
{
	private readonly TLeft left;
	private readonly TRight right;
	private readonly bool isLeft;

	private ErrorRouter(TLeft left, TRight right, bool isLeft)
	{
		this.left = left;
		this.right = right;
		this.isLeft = isLeft;
	}

	public static ErrorRouter<TLeft, TRight> Left(TLeft value) => new ErrorRouter<TLeft, TRight>(value, default(TRight), true);

	public static ErrorRouter<TLeft, TRight> Right(TRight value) => new ErrorRouter<TLeft, TRight>(default(TLeft), value, false);

	public TResult Match<TResult>(Func<TLeft, TResult> onLeft, Func<TRight, TResult> onRight)
	{
		if (onLeft == null) throw new ArgumentNullException(nameof(onLeft));
		if (onRight == null) throw new ArgumentNullException(nameof(onRight));
		return isLeft ? onLeft(left) : onRight(right);
	}
}
