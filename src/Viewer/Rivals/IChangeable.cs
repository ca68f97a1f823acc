/*
 * Contract for pending changes that can be applied asynchronously, reverted, or observed.
 */
using System;
using threading;

public interface IChangeable
{
    bool IsChanged { get; }

    IAsyncProcess ApplyChanges();
    void Revert();

    event Action OnWasChanged;
}
