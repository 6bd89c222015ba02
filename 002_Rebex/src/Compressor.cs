/*
 * Passes input to a set of BackgroundTransformer workers, one per chunk, and returns their output,
 * with State telling which call is expected next. SetInput keeps writing to the current
 * transformer until QueueWrite returns false, then moves it to the output queue. Process reads
 * from the head of the output queue, and a transformer that reports completion goes back to the
 * input queue. After a Finish flag, State stays MoreOutput until the output queue is empty, then
 * becomes Finish, which Finish() only checks.
 */
using System;
using System.Collections.Generic;

internal class Compressor : IStreamReader
{
	private CompressionLevel state;

	private Queue<BackgroundTransformer> pendingInputs;

	private BackgroundTransformer currentInput;

	private Queue<BackgroundTransformer> pendingOutputs;

	private BackgroundTransformer currentOutput;

	private bool finishing;

	public CompressionLevel State => state;

	public Compressor(InputChunk[] chunks, int level)
	{
		state = CompressionLevel.NewInput;
		pendingInputs = new Queue<BackgroundTransformer>();
		pendingOutputs = new Queue<BackgroundTransformer>();
		for (int i = 0; i < chunks.Length; i++)
		{
			pendingInputs.Enqueue(new BackgroundTransformer(chunks[i], level));
		}
	}

	/// <summary>
	/// A new transformer is taken only when none is current and Finish has not been seen; otherwise
	/// writes continue to the same one.
	/// </summary>
	void IStreamReader.SetInput(byte[] buffer, int offset, int count, ReadFlags flags)
	{
		if (!finishing && currentInput == null)
		{
			if (pendingInputs.Count > 0)
			{
				currentInput = pendingInputs.Dequeue();
			}
			else
			{
				currentInput = null;
			}
		}
		if (currentInput == null)
		{
			throw new InvalidOperationException("SetInput method can be called only when State is CompressorState.NewInput.");
		}
		if (flags == ReadFlags.Finish)
		{
			finishing = true;
		}
		if (!currentInput.QueueWrite(buffer, offset, count, flags))
		{
			pendingOutputs.Enqueue(currentInput);
			currentInput = null;
			// State stays NewInput while idle transformers remain, and becomes MoreOutput only
			// when none are left.
			if (pendingInputs.Count == 0)
			{
				state = CompressionLevel.MoreOutput;
			}
		}
		// The Finish flag moves State to MoreOutput even if the current transformer is still
		// accepting data.
		if (finishing)
		{
			state = CompressionLevel.MoreOutput;
		}
	}

	int IStreamReader.Process(byte[] buffer, int offset, int count)
	{
		if (currentOutput == null)
		{
			if (pendingOutputs.Count > 0)
			{
				currentOutput = pendingOutputs.Dequeue();
			}
			else
			{
				currentOutput = null;
			}
		}
		if (currentOutput == null)
		{
			throw new InvalidOperationException("Process method can be called only when State is CompressorState.MoreOutput.");
		}
		// A partial read returns without changing State, so the next Process call reads the same
		// transformer again.
		int result = currentOutput.ReadOutput(buffer, offset, count, out var completed);
		if (!completed)
		{
			return result;
		}
		pendingInputs.Enqueue(currentOutput);
		currentOutput = null;
		if (!finishing)
		{
			state = CompressionLevel.NewInput;
		}
		else
		{
			// Once finishing, State reaches Finish only after every queued output has been
			// drained.
			state = ((pendingOutputs.Count != 0) ? CompressionLevel.MoreOutput : CompressionLevel.Finish);
		}
		return result;
	}

	int IStreamReader.Finish()
	{
		if (state != CompressionLevel.Finish)
		{
			throw new InvalidOperationException("Finish method can be called only when State is CompressorState.Finish.");
		}
		return 0;
	}
}
