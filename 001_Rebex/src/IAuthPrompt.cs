/// <summary>
/// A keyboard-interactive exchange: the prompts to send, and the result of the responses.
/// </summary>
internal interface IAuthPrompt
{
	void GetPrompt(out string name, out string instruction, out string[] prompts, out bool[] echo);

	bool ProcessResponses(string[] responses);

	AuthenticationOptions GetResult();

	void Reset();
}
