using System;
using ojexk;

namespace ojexk {

 /// <summary>
 /// Immutable event payload that carries a single value of any type.
 /// </summary>
 internal class eejoa<T0> : EventArgs {

  private readonly T0 value;

  public T0 Value {
   get {
    return value;
   }
  }

  public T0 zbauh {
   get {
    return value;
   }
  }

  public eejoa(T0 value) {
   this.value = value;
  }
 }
}
