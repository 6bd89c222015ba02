/*
 * Event arguments carrying one read-only value, set at construction.
 */
using System;

internal class ValueEventArgs<T> : EventArgs {
  private readonly T value;

  public T Value => value;

  public ValueEventArgs(T value) {
    this.value = value;
  }
}
