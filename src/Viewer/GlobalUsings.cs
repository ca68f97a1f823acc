// 016 names the process interface (and vibAsyncProcess) of namespace threading also from namespace async (files with
// `using async;`): one interface under both names.
global using IAsyncProcess = threading.IAsyncProcess;
global using vibAsyncProcess = threading.vibAsyncProcess;
// UIHelper stands in UnityEngine.EventSystems (aux.UnityHelpers names it so); the screens name it bare.
global using UIHelper = UnityEngine.EventSystems.UIHelper;
