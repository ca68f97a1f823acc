// 016 names the process interface (and vibAsyncProcess) of namespace threading also from namespace async (files with
// `using async;`): one interface under both names.
global using IAsyncProcess = threading.IAsyncProcess;
global using vibAsyncProcess = threading.vibAsyncProcess;
// UIHelper stands in UnityEngine.EventSystems (aux.UnityHelpers names it so); the screens name it bare.
global using UIHelper = UnityEngine.EventSystems.UIHelper;
// 016's files import both UnityEngine and vim (or amazon.lib and ralveto); their bare Vector3/Color are the engine's
// and their bare Web is the cloud's connection state (amazon.lib.Web): vim's and ralveto's are always written qualified.
global using Vector3 = UnityEngine.Vector3;
global using Color = UnityEngine.Color;
global using Web = amazon.lib.Web;
// Core now holds vim.Vector4 (a section plane); 016's bare Vector4 beside `using vim;` is the engine's.
global using Vector4 = UnityEngine.Vector4;
