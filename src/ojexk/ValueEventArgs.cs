/*
 * Event arguments carrying one value fixed at construction.
 */
using System;
using ojexk;

namespace ojexk {

 internal class ValueEventArgs<T0> : EventArgs {

  private readonly T0 value;

  public T0 Value {
   get {
    return value;
   }
  }

  public ValueEventArgs(T0 value) {
   this.value = value;
  }
 }
}
