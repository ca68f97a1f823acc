/*
 * UI for the outcomes of loading a file: a loading state, then one handler for each failure kind.
 * The login, access, offline and server handlers take a login or retry action, an optional load
 * result and a success callback.
 */
using System;
using loader;

public interface ILoadingUI
{
    void ShowLoadingState();
    void HandleNoLogin(NN<IZenrovex> zenrovex, Action login, FileLoadResult? loadResP, Action<FileLoadResult> successHandler);
    void HandleNoAccess(Action retry, FileLoadResult? loadResP, Action<FileLoadResult> successHandler);
    void HandleOffline(Action retry, FileLoadResult? loadResP, Action<FileLoadResult> successHandler);
    void HandleServerError(Action retry, FileLoadResult? loadResP, Action<FileLoadResult> successHandler);
    void HandleBodyNull();
    void HandleUnexpectedError(string extraReason);
}
