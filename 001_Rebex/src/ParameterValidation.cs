/*
 * Validates parsed command-line option objects by reading chosen members through expression
 * lambdas and comparing each value with its type's default. The public methods take one to ten
 * lambdas, run CheckPresence on every one, and throw a single ArgumentException if any check
 * failed. ForbidUnexpected variants require each member to be set and throw "Parameter(s)
 * missing". RequireParameter variants require each member to be unset and throw "Unexpected
 * parameter(s)". CheckPresence logs each failing member by the names in its OptionAttribute before
 * the exception is raised.
 */
using Rebex.CmdParse;
using Serilog;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
#pragma warning disable

public static class ParameterValidation
{
    private static bool IsPresent<TOptions, TValue>(TOptions options, System.Linq.Expressions.Expression<System.Func<TOptions, TValue>> property)
    {
        return CheckPresence<TOptions, TValue>(options, true, property);
    }

    // Caller indicates that parameter must NOT be initialized
    private static bool IsAbsent<TOptions, TValue>(TOptions options, System.Linq.Expressions.Expression<System.Func<TOptions, TValue>> property)
    {
        return CheckPresence<TOptions, TValue>(options, false, property);
    }

    /// <summary>
    /// Evaluates the lambda against options and returns true when the member's presence matches
    /// expectPresent, and a null lambda counts as a pass. On a mismatch it logs an error naming the
    /// option and returns false instead of throwing, so the caller decides how to fail.
    /// </summary>
    private static bool CheckPresence<TOptions, TValue>(TOptions options, bool expectPresent, System.Linq.Expressions.Expression<System.Func<TOptions, TValue>> property)
    {
        bool ret;
        if (property != null)
        {
            var value = property.Compile().Invoke(options);
            // Presence means differing from default(TValue): null for reference types, 0 for
            // numbers, false for bool. An int option holding 0 or a bool holding false therefore
            // counts as absent.
            bool present = object.Equals(value, default(TValue)) == false;
            if (present == expectPresent)
            {
                ret = true;
            }
            else
            {
                // Only reached on a mismatch. The lambda body must be a member access such as o =>
                // o.Port on a member carrying OptionAttribute, because the body is cast to
                // MemberExpression and the attribute is dereferenced directly.
                var member = ((MemberExpression)property.Body).Member;
                var option = member.GetCustomAttribute<Rebex.CmdParse.OptionAttribute>();
                // Builds display forms such as --port and -p. An empty long name or a NUL short
                // name leaves that form null, and when neither exists the member's own name is
                // logged.
                string longName = string.IsNullOrWhiteSpace(option.LongName) ? null : "--" + option.LongName;
                string shortName = (option.ShortName == '\0') ? null : "-" + System.Convert.ToString(option.ShortName);
                if (expectPresent == false)
                {
                    if (longName != null && shortName != null)
                        Log.Error("Unexpected parameter {LongName:l} ({ShortName:l}) in this context", longName, shortName);
                    else
                        Log.Error("Unexpected parameter {Name:l} in this context", longName ?? shortName ?? member.Name);
                }
                else if (longName != null && shortName != null)
                    Log.Error("Parameter {LongName:l} ({ShortName:l}) in required this context", longName, shortName);
                else
                    Log.Error("Parameter {Name:l} is required in this context", longName ?? shortName ?? member.Name);
                ret = false;
            }
        }
        else
            ret = true;
        return ret;
    }

    /// <exception cref="ArgumentException"></exception>
    public static void ForbidUnexpected<TOptions, TValue>(TOptions options, System.Linq.Expressions.Expression<System.Func<TOptions, TValue>> property)
    {
        ThrowIfMissing(IsPresent<TOptions, TValue>(options, property));
    }

    /// <exception cref="ArgumentException"></exception>
    public static void ForbidUnexpectedPair<TOptions, T1, T2>(TOptions options, System.Linq.Expressions.Expression<System.Func<TOptions, T1>> property1, System.Linq.Expressions.Expression<System.Func<TOptions, T2>> property2)
    {
        // Both checks run even if the first fails, so two missing members produce two log entries
        // and one exception.
        ThrowIfMissing(IsPresent<TOptions, T1>(options, property1), IsPresent<TOptions, T2>(options, property2));
    }

    /// <exception cref="ArgumentException"></exception>
    public static void ForbidUnexpectedTen<TOptions, T1, T2, T3, T4, T5, T6, T7, T8, T9, T10>(TOptions options, System.Linq.Expressions.Expression<System.Func<TOptions, T1>> property1, System.Linq.Expressions.Expression<System.Func<TOptions, T2>> property2, System.Linq.Expressions.Expression<System.Func<TOptions, T3>> property3, System.Linq.Expressions.Expression<System.Func<TOptions, T4>> property4, System.Linq.Expressions.Expression<System.Func<TOptions, T5>> property5, System.Linq.Expressions.Expression<System.Func<TOptions, T6>> property6, System.Linq.Expressions.Expression<System.Func<TOptions, T7>> property7, System.Linq.Expressions.Expression<System.Func<TOptions, T8>> property8, System.Linq.Expressions.Expression<System.Func<TOptions, T9>> property9, System.Linq.Expressions.Expression<System.Func<TOptions, T10>> property10)
    {
        // All ten lambdas are evaluated against the same options object, and a null lambda in any
        // slot is treated as satisfied.
        ThrowIfMissing(IsPresent<TOptions, T1>(options, property1), IsPresent<TOptions, T2>(options, property2), IsPresent<TOptions, T3>(options, property3), IsPresent<TOptions, T4>(options, property4), IsPresent<TOptions, T5>(options, property5), IsPresent<TOptions, T6>(options, property6), IsPresent<TOptions, T7>(options, property7), IsPresent<TOptions, T8>(options, property8), IsPresent<TOptions, T9>(options, property9), IsPresent<TOptions, T10>(options, property10));
    }

    /// <summary>
    /// Receives the results of all checks at once. Because every argument is evaluated before the
    /// call, each failing member has already been logged, so one call reports all missing options,
    /// not just the first.
    /// </summary>
    private static void ThrowIfMissing(params bool[] results)
    {
        if (results.Any(x => !x))
        {
            throw ExceptionTracker.Register(new ArgumentException("Parameter(s) missing"));
        }
    }

    /// <exception cref="ArgumentException"></exception>
    public static void RequireParameter<TOptions, TValue>(TOptions options, System.Linq.Expressions.Expression<System.Func<TOptions, TValue>> property)
    {
        // Here the passing case is the member being left at its default; a set member is logged as
        // unexpected and raises "Unexpected parameter(s)".
        ThrowIfUnexpected(IsAbsent<TOptions, TValue>(options, property));
    }

    /// <exception cref="ArgumentException"></exception>
    public static void RequireParameterPair<TOptions, T1, T2>(TOptions options, System.Linq.Expressions.Expression<System.Func<TOptions, T1>> property1, System.Linq.Expressions.Expression<System.Func<TOptions, T2>> property2)
    {
        ThrowIfUnexpected(IsAbsent<TOptions, T1>(options, property1), IsAbsent<TOptions, T2>(options, property2));
    }

    /// <exception cref="ArgumentException"></exception>
    public static void RequireParameterTriple<TOptions, T1, T2, T3>(TOptions options, System.Linq.Expressions.Expression<System.Func<TOptions, T1>> property1, System.Linq.Expressions.Expression<System.Func<TOptions, T2>> property2, System.Linq.Expressions.Expression<System.Func<TOptions, T3>> property3)
    {
        ThrowIfUnexpected(IsAbsent<TOptions, T1>(options, property1), IsAbsent<TOptions, T2>(options, property2), IsAbsent<TOptions, T3>(options, property3));
    }

    /// <exception cref="ArgumentException"></exception>
    public static void RequireParameterQuad<TOptions, T1, T2, T3, T4>(TOptions options, System.Linq.Expressions.Expression<System.Func<TOptions, T1>> property1, System.Linq.Expressions.Expression<System.Func<TOptions, T2>> property2, System.Linq.Expressions.Expression<System.Func<TOptions, T3>> property3, System.Linq.Expressions.Expression<System.Func<TOptions, T4>> property4)
    {
        ThrowIfUnexpected(IsAbsent<TOptions, T1>(options, property1), IsAbsent<TOptions, T2>(options, property2), IsAbsent<TOptions, T3>(options, property3), IsAbsent<TOptions, T4>(options, property4));
    }

    /// <exception cref="ArgumentException"></exception>
    public static void RequireParameterQuint<TOptions, T1, T2, T3, T4, T5>(TOptions options, System.Linq.Expressions.Expression<System.Func<TOptions, T1>> property1, System.Linq.Expressions.Expression<System.Func<TOptions, T2>> property2, System.Linq.Expressions.Expression<System.Func<TOptions, T3>> property3, System.Linq.Expressions.Expression<System.Func<TOptions, T4>> property4, System.Linq.Expressions.Expression<System.Func<TOptions, T5>> property5)
    {
        ThrowIfUnexpected(IsAbsent<TOptions, T1>(options, property1), IsAbsent<TOptions, T2>(options, property2), IsAbsent<TOptions, T3>(options, property3), IsAbsent<TOptions, T4>(options, property4), IsAbsent<TOptions, T5>(options, property5));
    }

    /// <exception cref="ArgumentException"></exception>
    public static void RequireParameterTen<TOptions, T1, T2, T3, T4, T5, T6, T7, T8, T9, T10>(TOptions options, System.Linq.Expressions.Expression<System.Func<TOptions, T1>> property1, System.Linq.Expressions.Expression<System.Func<TOptions, T2>> property2, System.Linq.Expressions.Expression<System.Func<TOptions, T3>> property3, System.Linq.Expressions.Expression<System.Func<TOptions, T4>> property4, System.Linq.Expressions.Expression<System.Func<TOptions, T5>> property5, System.Linq.Expressions.Expression<System.Func<TOptions, T6>> property6, System.Linq.Expressions.Expression<System.Func<TOptions, T7>> property7, System.Linq.Expressions.Expression<System.Func<TOptions, T8>> property8, System.Linq.Expressions.Expression<System.Func<TOptions, T9>> property9, System.Linq.Expressions.Expression<System.Func<TOptions, T10>> property10)
    {
        ThrowIfUnexpected(IsAbsent<TOptions, T1>(options, property1), IsAbsent<TOptions, T2>(options, property2), IsAbsent<TOptions, T3>(options, property3), IsAbsent<TOptions, T4>(options, property4), IsAbsent<TOptions, T5>(options, property5), IsAbsent<TOptions, T6>(options, property6), IsAbsent<TOptions, T7>(options, property7), IsAbsent<TOptions, T8>(options, property8), IsAbsent<TOptions, T9>(options, property9), IsAbsent<TOptions, T10>(options, property10));
    }

    /// <summary>
    /// Mirrors ThrowIfMissing for the absence checks, registering the exception with
    /// ExceptionTracker before throwing it. With no results passed, Any returns false and nothing
    /// is thrown.
    /// </summary>
    private static void ThrowIfUnexpected(params bool[] results)
    {
        if (results.Any(x => !x))
        {
            throw ExceptionTracker.Register(new ArgumentException("Unexpected parameter(s)"));
        }
    }
}
