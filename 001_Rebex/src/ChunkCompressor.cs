/*
 * Compresses one chunk of input on a thread-pool thread and hands the result to one reader,
 * cycling Draining, Buffering, Processing and back to Draining. AcceptInput collects bytes in
 * rawInput and, once the chunk is full or a flush is asked for, queues Compress. Compress fills
 * the output buffer and signals event_, and ReadOutput waits for that signal before copying out.
 * AcceptInput and ReadOutput throw InvalidOperationException when called out of this order.
 */
using System;
using System.IO;
using System.Threading;

internal class ChunkCompressor
{
    // processing state of the chunk
    private ChunkState state;

    // input size that starts compression
    private readonly int chunkSize;

    private readonly IDeflateWorker worker;

    // input collected for the chunk
    private readonly MemoryStream rawInput;

    // signaled when input processing is complete
    private readonly ManualResetEvent event_;

    // error raised while processing input
    private Exception error;

    // compressed output
    private byte[] buffer;
    private int bufferDataOffset;
    private int bufferDataCount;

    public ChunkCompressor(IDeflateWorker worker, int chunkSize)
    {
        this.chunkSize = chunkSize;
        this.worker = worker;
        rawInput = new MemoryStream();
        event_ = new ManualResetEvent(false);
        // Output capacity starts at a quarter of the chunk size, and Compress grows it when
        // needed.
        buffer = new byte[this.chunkSize / 4];
    }

    public bool AcceptInput(byte[] input, int offset, int count, FlushMode flush)
    {
        var workItem = new ChunkWorkItem();
        workItem.Owner = this;
        workItem.Flush = flush;

        // Input is refused while a chunk is queued or being read, so the pool thread's use of
        // rawInput never overlaps a write here.
        if (state != ChunkState.Draining)
            throw new InvalidOperationException("Invalid state.");

        rawInput.Write(input, offset, count);

        // Any flush request, or reaching chunkSize, hands the chunk off and returns false, so the
        // caller moves to ReadOutput; true means more input still fits.
        if (workItem.Flush != FlushMode.None || rawInput.Length >= chunkSize)
        {
            state = ChunkState.Buffering;

            ThreadPoolQueue.QueueWork(new WaitCallback(workItem.Execute));

            return false;
        }

        return true;
    }

    void Compress(FlushMode flush)
    {
        try
        {
            // move input from rawInput to compressor
            worker.SetInput(rawInput.GetBuffer(), 0, (int) rawInput.Length, flush);
            bufferDataOffset = 0;
            bufferDataCount = 0;

            while (worker.State == CompressorState.Error2)
            {
                // With a 32768-byte buffer already holding 20000 bytes, readCount is 12768, which
                // is below 32768, so the buffer grows to 98304 and readCount becomes 78304.
                int readCount = buffer.Length - bufferDataCount;

                // expand buffer if necessary
                if (readCount < 32768)
                {
                    byte[] newBuffer = new byte[buffer.Length + 65536];
                    buffer.CopyTo(newBuffer, 0);
                    buffer = newBuffer;
                    readCount = buffer.Length - bufferDataCount;
                }

                // compress
                bufferDataCount += worker.Process(buffer, bufferDataCount, readCount);
            }

            worker.Reset();
            rawInput.SetLength(0);
        }
        catch (Exception ex)
        {
            this.error = ex;
        }
        finally
        {
            // The event is signaled even on failure, so a waiting ReadOutput wakes up and rethrows
            // the stored error.
            event_.Set();
        }
    }

    // Read bytes from the compressed data.
    internal int ReadOutput(byte[] buffer, int offset, int count, out bool completed)
    {
        if (state == ChunkState.Buffering)
        {
            // wait until input processing is complete
            event_.WaitOne();
            // The event is manual-reset, so it must be cleared here, or the next chunk's wait
            // would pass at once.
            event_.Reset();
            state = ChunkState.Processing;
        }
        else if (state != ChunkState.Processing)
            throw new InvalidOperationException("Invalid state.");

        // was error while input processing or compression
        if (this.error != null)
            throw this.error;

        count = Math.Min(count, bufferDataCount - bufferDataOffset);

        Array.Copy(this.buffer, bufferDataOffset, buffer, offset, count);
        bufferDataOffset += count;

        if (bufferDataOffset == bufferDataCount)
        {
            state = ChunkState.Draining;
            completed = true;
        }
        else
        {
            completed = false;
        }

        return count;
    }

    private sealed class ChunkWorkItem
    {
        public ChunkCompressor Owner;
        public FlushMode Flush;

        internal void Execute(object state)
        {
            // Finish becomes FullFlush and every other mode becomes Block, so the worker never
            // receives FlushMode.Finish.
            Owner.Compress(Flush == FlushMode.Finish ? FlushMode.FullFlush : FlushMode.Block);
        }
    }
}
