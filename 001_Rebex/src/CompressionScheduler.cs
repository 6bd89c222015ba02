/*
 * Spreads compression across several ChunkCompressor instances, one per worker, so chunks compress
 * in parallel while their output is read in input order. SetInput feeds the current input chunk
 * and moves it to readyChunks when it hands off. Process reads the oldest ready chunk and returns
 * it to idleChunks once it is drained. State tells the caller which call comes next, and Finish
 * only confirms that everything has been read.
 */
using System;
using System.Collections.Generic;

internal class CompressionScheduler : ICompressor
{
    private CompressorState state;

    // chunks waiting for input
    private Queue<ChunkCompressor> idleChunks;

    // chunk receiving input
    private ChunkCompressor inputChunk;

    // chunks with output to be read
    private Queue<ChunkCompressor> readyChunks;

    // chunk being read
    private ChunkCompressor outputChunk;

    private bool finishing;

    public CompressionScheduler(IDeflateWorker[] workers, int chunkSize)
    {
        state = CompressorState.NewInput;
        idleChunks = new Queue<ChunkCompressor>();
        readyChunks = new Queue<ChunkCompressor>();

        for (int i = 0; i < workers.Length; i++)
        {
            idleChunks.Enqueue(new ChunkCompressor(workers[i], chunkSize));
        }
    }

    public CompressorState State
    {
        get { return state; }
    }

    void ICompressor.SetInput(byte[] buffer, int offset, int count, FlushMode flush)
    {
        // A partly filled chunk stays in inputChunk across calls, and after a Finish request no
        // new chunk is taken.
        if (!finishing && inputChunk == null && idleChunks.Count > 0)
            inputChunk = idleChunks.Dequeue();

        if (inputChunk == null)
            throw new InvalidOperationException("SetInput method can be called only when State is CompressorState.NewInput.");

        if (flush == FlushMode.Finish)
            finishing = true;

        if (!inputChunk.AcceptInput(buffer, offset, count, flush))
        {
            readyChunks.Enqueue(inputChunk);
            inputChunk = null;

            // With two workers, filling A leaves B idle and State unchanged; filling B empties the
            // idle queue, so State turns to Error2 and the caller must read A before giving more
            // input.
            if (idleChunks.Count == 0)
                state = CompressorState.Error2;
        }

        if (finishing)
            state = CompressorState.Error2;
    }

    int ICompressor.Process(byte[] buffer, int offset, int count)
    {
        if (outputChunk == null && readyChunks.Count > 0)
            outputChunk = readyChunks.Dequeue();

        if (outputChunk == null)
            throw new InvalidOperationException("Process method can be called only when State is CompressorState.MoreOutput.");

        bool completed;
        int read = outputChunk.ReadOutput(buffer, offset, count, out completed);

        if (completed)
        {
            idleChunks.Enqueue(outputChunk);
            outputChunk = null;

            if (finishing)
            {
                // While finishing, State stays Error2 until every ready chunk is drained, and only
                // then becomes FinishPending.
                state = readyChunks.Count == 0 ? CompressorState.FinishPending : CompressorState.Error2;
                return read;
            }

            state = CompressorState.NewInput;
        }

        return read;
    }

    int ICompressor.Finish()
    {
        if (state != CompressorState.FinishPending)
            throw new InvalidOperationException("Finish method can be called only when State is CompressorState.Finish.");

        return 0;
    }
}
