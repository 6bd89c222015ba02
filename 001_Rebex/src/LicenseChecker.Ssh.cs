/// <summary>
/// Licence check of the library components the program is built from: a component's descriptor
/// carries the outcome its build was licensed with. The program's own licence is checked before it
/// runs the server (`run`).
/// </summary>
internal static partial class LicenseChecker
{
	/// <summary>
	/// Throws <see cref="LicenseException"/> when the component may not be used.
	/// </summary>
	internal static void Verify(ProductInfo product)
	{
		if (product == null)
			throw new LicenseException("No product information is available for the licence check.");
		if (product.Outcome != Outcome.Success)
			throw new LicenseException(product.Name + " is not licensed.");
	}
}
