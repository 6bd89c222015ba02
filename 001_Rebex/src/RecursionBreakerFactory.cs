/*
 * Builds the per-key breakers that guard against nested calls. A breaker counts how deep the
 * current entries go and treats any depth above one as recursion. At that depth GetResult returns
 * the break function's flagged result, or, if no break function was given, throws
 * FileSystemUnboundedRecursiveCallException. At depth one or less it returns a flagged default
 * value.
 */
using System;
using Rebex.IO.FileSystem;
using Rebex.Utils.Functional;

internal class RecursionBreakerFactory
{
    public GuardResult<TR> CreateBreaker<TR>(Func<TR> breakFunc)
    {
        // A null break function gives a breaker that throws on recursion instead of returning a
        // value.
        if (breakFunc == null) return CreateEmptyBreaker<TR>();
        return new RecursionBreaker<TR>(breakFunc);
    }

    public GuardResult<TR> CreateEmptyBreaker<TR>() => new RecursionBreaker<TR>();

    private class RecursionBreaker<TR> : GuardResult<TR>, IRecursionBreakerMarker, IDisposable
    {
        private readonly Func<FlaggedValue<TR>> recursiveResult;
        private int count;
        private readonly Func<FlaggedValue<TR>> nonRecursiveResult;

        /// <summary>
        /// The chained parameterless constructor runs first and sets both results. This body then
        /// replaces its throwing recursive result with one built from breakFunc.
        /// </summary>
        public RecursionBreaker(Func<TR> breakFunc) : this() =>
            recursiveResult = FuncUtils.Memoize(() => new FlaggedValue<TR>(true, breakFunc()));

        public RecursionBreaker()
        {
            nonRecursiveResult = FuncUtils.Memoize(() => new FlaggedValue<TR>(false, default(TR)));
            recursiveResult = ThrowOnRecursion;
        }

        public void Enter() => count++;

        public void Exit() => count--;

        public int GetDepth() => count;

        /// <summary>
        /// Example: the first Enter makes the count 1, which is not recursive, so the default
        /// result is returned. A nested Enter makes it 2, so the recursive result is returned.
        /// </summary>
        public FlaggedValue<TR> GetResult() => IsRecursive() ? recursiveResult() : nonRecursiveResult();

        public void ThrowIfRecursive() => ThrowIfRecursive(string.Empty);

        public void ThrowIfRecursive(string recursionVerifiedObjectId)
        {
            recursionVerifiedObjectId ??= string.Empty;
            var objectId = recursionVerifiedObjectId;
            if (IsRecursive()) throw new FileSystemUnboundedRecursiveCallException(objectId);
        }

        public bool IsRecursive() => count > 1;

        public void Dispose()
        {
        }

        /// <summary>
        /// This is reached only through GetResult when IsRecursive is true, so ThrowIfRecursive
        /// always throws here.
        /// </summary>
        private FlaggedValue<TR> ThrowOnRecursion()
        {
            ThrowIfRecursive();
            return null;
        }
    }
}
