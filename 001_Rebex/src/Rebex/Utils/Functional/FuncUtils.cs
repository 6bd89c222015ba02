using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Rebex.Utils.Functional
{
    /// <summary>
    /// Helpers on delegates: caching of results, binding of a first argument, and running a
    /// clean-up step whose failure must not stop the steps after it.
    /// </summary>
    internal static class FuncUtils
    {
        /// <summary>A function that computes its value on the first call and returns it after.</summary>
        public static Func<T> Memoize<T>(Func<T> func)
        {
            if (func == null)
                throw new ArgumentNullException("func");

            Lazy<T> value = new Lazy<T>(func, true);
            return () => value.Value;
        }

        /// <summary>A function that computes each argument's result once and returns it after.</summary>
        public static Func<TArg, TResult> Memoize<TResult, TArg>(Func<TArg, TResult> func)
        {
            if (func == null)
                throw new ArgumentNullException("func");

            object sync = new object();
            Dictionary<TArg, TResult> cache = new Dictionary<TArg, TResult>();
            bool hasNullResult = false;
            TResult nullResult = default(TResult);
            return arg =>
            {
                lock (sync)
                {
                    TResult result;
                    if (arg == null)
                    {
                        if (!hasNullResult)
                        {
                            nullResult = func(arg);
                            hasNullResult = true;
                        }
                        return nullResult;
                    }
                    if (!cache.TryGetValue(arg, out result))
                    {
                        result = func(arg);
                        cache.Add(arg, result);
                    }
                    return result;
                }
            };
        }

        /// <summary>A predicate that holds where both hold; the second is asked only when the first holds.</summary>
        public static Func<T, bool> And<T>(this Func<T, bool> first, Func<T, bool> second)
            => arg => first(arg) && second(arg);

        public static Func<TResult> Apply<T1, TResult>(Func<T1, TResult> func, T1 arg1)
            => () => func(arg1);

        public static Func<T2, TResult> Apply<T1, T2, TResult>(Func<T1, T2, TResult> func, T1 arg1)
            => arg2 => func(arg1, arg2);

        public static Func<T2, T3, TResult> Apply<T1, T2, T3, TResult>(Func<T1, T2, T3, TResult> func, T1 arg1)
            => (arg2, arg3) => func(arg1, arg2, arg3);

        public static Func<T2, T3, T4, TResult> Apply<T1, T2, T3, T4, TResult>(Func<T1, T2, T3, T4, TResult> func, T1 arg1)
            => (arg2, arg3, arg4) => func(arg1, arg2, arg3, arg4);

        /// <summary>The function that applies <paramref name="first"/>, then <paramref name="second"/>.</summary>
        public static Func<T1, T3> Compose<T1, T2, T3>(Func<T1, T2> first, Func<T2, T3> second)
            => arg => second(first(arg));

        /// <summary>The function that tries each function in turn and gives the first result that is not null.</summary>
        public static Func<TArg, TResult> ComposeFirstNotNullResultFunc<TArg, TResult>(Func<TArg, TResult> first, params Func<TArg, TResult>[] others)
            where TResult : class
            => arg =>
            {
                TResult result = first(arg);
                if (result != null)
                    return result;
                foreach (Func<TArg, TResult> func in others)
                {
                    result = func(arg);
                    if (result != null)
                        return result;
                }
                return null;
            };

        public static Func<Unit> ToFunc(Action action)
            => () =>
            {
                action();
                return Unit.Value;
            };

        public static Func<T, Unit> ToFunc<T>(Action<T> action)
            => arg =>
            {
                action(arg);
                return Unit.Value;
            };

        /// <summary>Runs the action and drops any exception it throws.</summary>
        public static void WithExceptionGuard(Action action)
        {
            try
            {
                action();
            }
            catch
            {
            }
        }

        /// <summary>The function's result, or what <paramref name="onError"/> makes of its exception.</summary>
        public static T WithExceptionGuard<T>(Func<T> func, Func<Exception, T> onError)
        {
            try
            {
                return func();
            }
            catch (Exception error)
            {
                return onError(error);
            }
        }

        /// <summary>Awaits the task the function gives and drops any exception of either.</summary>
        public static async Task WithTaskExceptionGuard(Func<Task> func)
        {
            try
            {
                Task task = func();
                if (task != null)
                    await task.ConfigureAwait(false);
            }
            catch
            {
            }
        }

        public static async Task WithTaskExceptionGuard<T>(Func<Task<T>> func)
        {
            try
            {
                Task<T> task = func();
                if (task != null)
                    await task.ConfigureAwait(false);
            }
            catch
            {
            }
        }

        /// <summary>The function that awaits the given one's task and drops any exception of either.</summary>
        public static Func<T1, T2, Task> ToTaskExceptionGuardFunc<T1, T2>(this Func<T1, T2, Task> func)
        {
            if (func == null) throw new ArgumentNullException(nameof(func));
            return (arg1, arg2) => WithTaskExceptionGuard(() => func(arg1, arg2));
        }

        /// <summary>Awaits the task the function gives for the argument and drops any exception of either.</summary>
        public static Task WithTaskExceptionGuard<TArg>(Func<TArg, Task> func, TArg arg) => WithTaskExceptionGuard(() => func(arg));
    }
}
