// 016 names the process interface of namespace threading also from namespace async (files with
// `using async;`): one interface under both names.
global using IAsyncProcess = threading.IAsyncProcess;
// UIHelper stands in UnityEngine.EventSystems (aux.UnityHelpers names it so); the screens name it bare.
global using UIHelper = UnityEngine.EventSystems.UIHelper;
