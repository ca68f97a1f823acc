/*
 * Tracks pending edits, which can be applied asynchronously or reverted, and raises an event when
 * they change.
 */
using System;
using async;

public interface IChangeable
{
    bool IsChanged { get; }
    event Action OnWasChanged;
    IAsyncProcess ApplyChanges();
    void Revert();
}
