/// <summary>
/// Licence check of the library components the program is built from. The components run here
/// under the program's own licence, which the program checks before it runs the server (`run`);
/// what a component hands in is only its descriptor.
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
	}
}
