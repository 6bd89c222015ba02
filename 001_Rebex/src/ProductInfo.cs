/// <summary>
/// Fixed descriptor of a product component (its feature flags, name, build number, release,
/// target platform and expected outcome), as handed to the licence check.
/// </summary>
internal class ProductInfo
{
	private readonly AttributeFlags features;
	private readonly string name;
	private readonly int build;
	private readonly string release;
	private readonly string platform;
	private readonly Outcome outcome;

	public ProductInfo(AttributeFlags features, string name, int build, string release, string platform, Outcome outcome)
	{
		this.features = features;
		this.name = name;
		this.build = build;
		this.release = release;
		this.platform = platform;
		this.outcome = outcome;
	}

	public string Name => name;

	public Outcome Outcome => outcome;
}
