using System;
using FluentValidation;
using FluentValidation.Internal;
using FluentValidation.Results;

/// <summary>
/// The rule set forms of Validate and ValidateAndThrow that the code calls: <c>ruleSet</c> names
/// the rule sets to run, comma separated ("default" is the rules outside any rule set).
/// </summary>
internal static class FluentValidationExtensions
{
	public static ValidationResult Validate<T>(this IValidator<T> validator, T instance, IValidatorSelector selector = null, string ruleSet = null)
	{
		return validator.Validate(instance, options =>
		{
			if (selector != null)
				options.UseCustomSelector(selector);
			if (ruleSet != null)
				options.IncludeRuleSets(ruleSet.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
		});
	}

	public static void ValidateAndThrow<T>(this IValidator<T> validator, T instance, string ruleSet)
	{
		validator.Validate(instance, options =>
		{
			options.IncludeRuleSets(ruleSet.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
			options.ThrowOnFailures();
		});
	}
}
