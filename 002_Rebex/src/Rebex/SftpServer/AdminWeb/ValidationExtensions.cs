using FluentValidation;
using FluentValidation.AspNetCore;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace Rebex.SftpServer.AdminWeb
{
	public static class ValidationExtensions
	{
		/// <summary>
		/// Adds the failures a validator threw as model errors, under their property names as
		/// <see cref="ValidationResultExtension.AddToModelState"/> does for a validation result.
		/// </summary>
		public static void AddValidationErrors(ValidationException exception, ModelStateDictionary modelState, string prefix)
		{
			new FluentValidation.Results.ValidationResult(exception.Errors).AddToModelState(modelState, prefix);
		}
	}
}
