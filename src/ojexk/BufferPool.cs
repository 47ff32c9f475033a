/*
 * Recycles fixed-size SshBuffer instances. Rent pops a stored buffer or allocates a new one bound
 * to this pool, and disposing that buffer returns it to the pool with Position and Length reset to
 * zero.
 */
using System;
using System.Collections.Generic;
using ojexk;

namespace ojexk {

 internal class BufferPool {
 
  private readonly Int32 bufferSize;
 
  private readonly Int32 maxPooled;
 
  private readonly Stack<SshBuffer> pool;
 
  public BufferPool(Int32 bufferSize, Int32 maxPooled) {
   this.bufferSize = bufferSize;
   this.maxPooled = maxPooled;
   pool = new Stack<SshBuffer>();
  }
 
  public SshBuffer Rent() {
   lock (pool) {
    if (pool.Count > 0) {
     return pool.Pop();
    }
    return new PooledBuffer(bufferSize, this);
   }
  }
 
  private void Return(PooledBuffer buffer) {
   lock (pool) {
    // Buffers beyond the maxPooled cap are not kept. For example, with maxPooled 4 and four
    // stored, a fifth Dispose drops its buffer.
    if (pool.Count < maxPooled) {
     pool.Push(buffer);
     buffer.Position = 0;
     buffer.Length = 0;
    }
   }
  }
 
  private class PooledBuffer : SshBuffer {
  
   private readonly BufferPool owner;
  
   public override void Dispose() {
    owner.Return(this);
   }
  
   public PooledBuffer(Int32 size, BufferPool owner) : base(new Byte[size]) {
    this.owner = owner;
   }
  }
 }
}
