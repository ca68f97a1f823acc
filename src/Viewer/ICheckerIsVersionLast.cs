/*
 * Asks asynchronously whether a version is the latest, and passes a nullable answer to the
 * callback.
 */
using System;

public interface ICheckerIsVersionLast
{
    void Check(Action<bool?> callback);
}
