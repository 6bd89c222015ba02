/// <summary>
/// Represents a response header.
/// </summary>
public class ResponseHeader
{
	private int number;
	private string text;
	private bool flag;
	private string label;

	/// <summary>
	/// Gets the numeric value.
	/// </summary>
	public long Number => number;
	/// <summary>
	/// Gets the text.
	/// </summary>
	public string Text => text;
	/// <summary>
	/// Gets the flag.
	/// </summary>
	public bool Flag => flag;
	/// <summary>
	/// Gets the label.
	/// </summary>
	public string Label => label;

	/// <summary>
	/// Instances are created and filled only inside this assembly, through SetNumber and SetFields.
	/// </summary>
	internal ResponseHeader()
	{
	}

	internal void SetNumber(uint value) => number = (int)value;

	internal void SetFields(string text, bool flag, string label)
	{
		this.text = text;
		this.flag = flag;
		this.label = label;
	}
}
