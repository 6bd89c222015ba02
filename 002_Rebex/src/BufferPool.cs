using System.Collections.Generic;

internal class BufferPool {
  /// <summary>
  /// Disposing a rented writer hands it back to its owning pool instead of freeing it.
  /// </summary>
  private class PooledBuffer : PacketWriter {
    private readonly BufferPool owner;

    public override void Dispose() {
      owner.Return(this);
    }

    public PooledBuffer(int size, BufferPool owner)
      : base(new byte[size]) {
      this.owner = owner;
    }
  }

  private readonly int bufferSize;
  private readonly int maxCount;
  private readonly Stack<PacketWriter> pool;

  public BufferPool(int bufferSize, int maxCount) {
    this.bufferSize = bufferSize;
    pool = new Stack<PacketWriter>();
    this.maxCount = maxCount;
  }

  public PacketWriter Rent() {
    PacketWriter result;
    lock (pool) {
      // Reuses the most recently returned buffer; a new one is allocated when the pool is empty,
      // so renting never blocks.
      if (pool.Count > 0) {
        result = pool.Pop();
      } else {
        result = new PooledBuffer(bufferSize, this);
      }
    }
    return result;
  }

  private void Return(PooledBuffer buffer) {
    lock (pool) {
      // Beyond maxCount returned buffers are dropped and left to the garbage collector. The position
      // and end fields are reset only for pooled buffers.
      if (pool.Count < maxCount) {
        pool.Push(buffer);
        buffer.position = 0;
        buffer.end = 0;
      }
    }
  }
}
