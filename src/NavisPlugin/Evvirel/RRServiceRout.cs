/*
 * Connects this Navisworks process to a local WCF service over net.tcp on a fixed port, using
 * ShareBinding settings and a per-process Guid to tag its requests. On the requesting side,
 * GetRootItemsForExport lists visible root models and ShowRemoteServiceWindow sends them with the
 * document path. GetApprovedRequestFromLocalPoint then polls until the service approves, and
 * GetScenesAfterExport collects serialized scenes from a temp file. On the exporting side,
 * GetRemotDocumentForExport registers the process id and gets a request. Export then runs
 * RemoteExport while a background task pushes progress and, on completion, the scenes are streamed
 * to req.initialPoint.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Autodesk.Navisworks.Api;
using System.Windows.Threading;
using Evvirel.CommunicationInterface;
using System.Diagnostics;
using amazon.lib;
using System.Net;
using System.ServiceModel.Channels;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Evvirel
{
    class RRServiceRout
    {
        #region REMOTE_PREVIEW
        /// <summary>
        /// Created once when the class is first used and kept for the process lifetime; it names
        /// the preview file, is sent in ExportRequest and is passed to HasReadyScenes.
        /// </summary>
        private static Guid m_appId = Guid.NewGuid();
        public static int GetAppPort()
        {
            // Every endpoint in this class uses this port, on either the host name or localhost.
            return 29345;
        }

        public static string CreatePreviewForRemoteExport()
        {
            string previewPath = null;
            try
            {
                // The folder is deleted and recreated on each call, removing earlier previews;
                // failures there are ignored and the path is still returned.
                var tempFolder = Path.Combine(Path.GetTempPath(), "RemotServicePreview");
                try
                {
                    if (Directory.Exists(tempFolder))
                    {
                        Directory.Delete(tempFolder, true);
                    }
                    Directory.CreateDirectory(tempFolder);
                }
                catch (Exception) {}
                // Only the path is built here, e.g. <temp>\RemotServicePreview\<m_appId>.jpg; no
                // image file is written.
                previewPath = Path.Combine(tempFolder, m_appId + ".jpg");
                bool res = File.Exists(previewPath);
            }
            catch (Exception ex)
            {
                Log.WriteError("CreatePreview", ex);
            }
            return previewPath;
        }
        #endregion
        #region Comunication EVVIREL <-> EVVIREL SERVICE
        public static bool SaveAsNWDFile()
        {
            // Only .nwf documents are saved, compared case-insensitively, as a same-named .nwd
            // under <temp>\remoteNWD, e.g. site.nwf becomes remoteNWD\site.nwd. Any other
            // extension, including none, returns true without saving.
            if (Path.GetExtension(Autodesk.Navisworks.Api.Application.ActiveDocument.FileName).ToLower() == ".nwf")
            {
                var tempFolder = Path.Combine(Path.GetTempPath(), "remoteNWD");
                try
                {
                    if (Directory.Exists(tempFolder))
                    {
                        Directory.Delete(tempFolder, true);
                    }
                    Directory.CreateDirectory(tempFolder);
                }
                catch (Exception) { }
                var nwdPath = Path.Combine(tempFolder, Path.GetFileNameWithoutExtension(Autodesk.Navisworks.Api.Application.ActiveDocument.FileName) + ".nwd");
                try
                {
                    // Clears a leftover file in case deleting the folder above failed; errors are
                    // ignored and TrySaveFile decides the result.
                    if (File.Exists(nwdPath))
                    {
                        File.Delete(nwdPath);
                    }
                }
                catch (Exception) { }
                return Autodesk.Navisworks.Api.Application.ActiveDocument.TrySaveFile(nwdPath);
            }
            else
                return true;
        }

        /// <summary>
        /// Lists visible root models for export; a level with fewer than two items is only a
        /// wrapper, so it goes down into the first item's children, as Export does.
        /// </summary>
        public static List<ExportElement> GetRootItemsForExport(ModelItemEnumerableCollection miColl, List<ExportElement> rootItems)
        {
            if (rootItems == null)
            {
                rootItems = new List<ExportElement>();
            }
            try
            {
                // One preview path is computed per call and shared by every entry, so each
                // recursion level also recreates the preview folder.
                var previewPath = CreatePreviewForRemoteExport();
                string documentName = Path.GetFileNameWithoutExtension(Autodesk.Navisworks.Api.Application.ActiveDocument.FileName);
                if (miColl != null)
                {
                    var count = 0;
                    foreach (var item in miColl)
                    {
                        if (!item.IsHidden)
                        {
                            // Hidden items are skipped, but the count test below uses all items,
                            // hidden ones included.
                            rootItems.Add(new ExportElement
                            {
                                modelName = item.DisplayName,
                                descendantsCount = item.Descendants.Count(),
                                previewFilePath = previewPath,
                                documentName = documentName
                            });
                            count++;
                        }
                    }
                    // Recursion runs until some level has two or more items; if the first
                    // item has no children, the loop adds nothing and the list stays empty.
                    if (miColl.Count() < 2)
                    {
                        // Entries from this one-item level are discarded and the same list object
                        // is handed down, so the caller's list ends up holding the deeper level's
                        // entries; an exception while descending is caught below.
                        rootItems.Clear();
                        rootItems = GetRootItemsForExport(miColl.First.Children, rootItems);
                    }
                }
            }
            catch (Exception) { }
            return rootItems;
        }

        public static void ShowRemoteServiceWindow(List<ExportElement> root_items)
        {
            try
            {
                string docFilePath = Autodesk.Navisworks.Api.Application.MainDocument.FileName;
                // An unsaved document with no file name sends nothing.
                if (!string.IsNullOrEmpty(docFilePath))
                {
                    // This endpoint uses the machine's host name, while the exporting-side calls
                    // below use localhost.
                    Uri tcpUri = new Uri($"net.tcp://{Dns.GetHostName()}:{GetAppPort()}/DorviLin");
                    ChannelFactory<IRRService> factory = new ChannelFactory<IRRService>(ShareBinding.CreateBinding(), new EndpointAddress(tcpUri));
                    IRRService proxy = factory.CreateChannel();
                    ExportRequest req = new ExportRequest
                    {
                        m_appId = m_appId,
                        m_filePath = docFilePath,
                        m_rootItemsForExport = root_items
                    };
                    proxy.ShowServiceWindow(req);
                    factory.Close();
                }
            }
            catch (FaultException e)
            {
                Log.Write($"On ShowRemoteServiceWindow: {e.Message}");
            }
            catch (Exception e)
            {
                Log.Write($"On RRServiceRout.ShowRemoteServiceWindow exception: {e.Message}");
            }
        }

        public static Task<ExportRequest> GetApprovedRequestFromLocalPoint()
        {
            // Runs on the thread pool and polls every 500 ms with no timeout, so the task
            // completes only when the request is approved or a call throws, in which case it logs
            // and yields null.
            return Task.Run(() =>
            {
                try
                {
                    Uri tcpUri = new Uri($"net.tcp://{Dns.GetHostName()}:{GetAppPort()}/DorviLin");
                    ChannelFactory<IRRService> factory = new ChannelFactory<IRRService>(ShareBinding.CreateBinding(), new EndpointAddress(tcpUri));
                    IRRService proxy = factory.CreateChannel();
                    ExportRequest req = proxy.GetApprovedRequest();
                    while (!req.isApproved)
                    {
                        Thread.Sleep(500);
                        req = proxy.GetApprovedRequest();
                    }
                    factory.Close();
                    return req;
                }
                catch (FaultException e)
                {
                    Log.Write($"On GetApprovedRequestFromLocalPoint: {e.Message}");
                }
                catch (Exception e)
                {
                    Log.Write($"On RRServiceRout.GetApprovedRequestFromLocalPoint exception: {e.Message}");
                }
                return null;
            });
        }

        /// <summary>
        /// Registers this process id with the local service and returns the request it hands back,
        /// or null if the call fails; the factory is closed in finally on every path.
        /// </summary>
        public static ExportRequest2 GetRemotDocumentForExport()
        {
            ChannelFactory<IRRService> factory = null;
            ExportRequest2 req = null;
            try
            {
                Binding binding = ShareBinding.CreateBinding();
                EndpointAddress address = new EndpointAddress($"net.tcp://localhost:{GetAppPort()}/DorviLin");
                factory = new ChannelFactory<IRRService>(binding, address);
                IRRService proxy = factory.CreateChannel();
                req = proxy.RegisterInLocalPoint(Process.GetCurrentProcess().Id);
            }
            catch (FaultException e)
            {
                Log.Write($"On GetRemotDocumentForExport: {e.Message}");
            }
            catch (Exception e)
            {
                Log.Write($"On RRServiceRout.GetRemotDocumentForExport exception: {e.Message}");
            }
            finally
            {
                if (factory != null)
                    factory.Close();
            }
            return req;
        }

        public static List<SerScene> GetScenesAfterExport(ProgressBar2 pb)
        {
            List<SerScene> res = new List<SerScene>();
            try
            {
                Binding binding = ShareBinding.CreateBinding();
                // Thirty-minute send and receive limits apply to this status query.
                binding.ReceiveTimeout = new TimeSpan(0, 30, 0);
                binding.SendTimeout = new TimeSpan(0, 30, 0);
                EndpointAddress address = new EndpointAddress($"net.tcp://localhost:{GetAppPort()}/DorviLin");
                ChannelFactory<IRRService> factory = new ChannelFactory<IRRService>(binding, address);
                isDataAvailable dataAvailable = factory.CreateChannel().HasReadyScenes(m_appId);
                factory.Close();
                // Null means no clients or an unexpected error, while a FaultException falls
                // through and returns the empty list.
                if (!dataAvailable.hasClients)
                    return null;
                if (!string.IsNullOrEmpty(dataAvailable.tempSerDataFile))
                {
                    // The service names a temp file holding the serialized scenes; it is deleted
                    // after reading, so the same batch is not read again.
                    using (var serFileForscenes = File.OpenRead(dataAvailable.tempSerDataFile))
                    {
                        var scenesFromFile = Evvirel.RemoteSerializer.Deserialize<List<SerScene>>(serFileForscenes);
                        res.AddRange(scenesFromFile);
                    }
                    File.Delete(dataAvailable.tempSerDataFile);
                }
                else
                {
                    // With nothing ready the method blocks 2 s before returning an empty list, so
                    // a caller looping on it polls at about that rate.
                    Thread.Sleep(2000);
                }
            }
            catch (FaultException e)
            {
                Log.Write($"On GetScenesAfterExport: {e.Message}");
            }
            catch (Exception e)
            {
                Log.Write($"On RRServiceRout.GetScenesAfterExport exception: {e.Message}");
                return null;
            }
            return res;
        }

        public static bool Export(List<string> modelsForExport, ExportRequest2 req)
        {
            try
            {
                List<ModelItem> modelsInTheDocument = new List<ModelItem>();
                List<ModelItem> modelsInTheDocumentForExport = new List<ModelItem>();
                Application.MainDocument.Models.RootItems.CopyTo(modelsInTheDocument);
                int descendantsCount = 0;

                if (modelsInTheDocument.Count == 0)
                    return false;

                // While there is exactly one root it is replaced by its children, e.g. a single
                // root with children A and B yields A and B for matching. A chain ending in a leaf
                // leaves an empty list, so nothing is matched.
                while (modelsInTheDocument.Count == 1)
                    modelsInTheDocument = modelsInTheDocument[0].Children.ToList(); //takes child of model when root item is equal 1

                foreach (ModelItem rootItem in modelsInTheDocument)
                {
                    // Names must equal DisplayName exactly; each root is added at most once, and
                    // descendant counts are summed and passed to RemoteExport.
                    foreach (string modelName in modelsForExport)
                        if (modelName == rootItem.DisplayName)
                        {
                            modelsInTheDocumentForExport.Add(rootItem);
                            descendantsCount += rootItem.Descendants.Count();
                            break;
                        }
                }

                // Dispatcher.CurrentDispatcher is the dispatcher of the thread calling Export, so
                // the export is tied to that thread.
                RemoteExport remoteExport = new RemoteExport(modelsInTheDocumentForExport, descendantsCount, Dispatcher.CurrentDispatcher, req.nw_clientId);
                // Progress is reported from a pool task while StartExport runs on this thread.
                // Wait then blocks until the task returns 1.0 on completion or a negative value on
                // failure, and scenes are sent only for exactly 1.0.
                var t1 = Task.Run(() => SendProgressAsync(remoteExport, req));
                remoteExport.StartExport();
                t1.Wait();
                if (t1.Result == 1.0)
                {
                    long length = 0;
                    Stream scenesData = remoteExport.GetScenes(out length);
                    SceneStream scenesStream = new SceneStream
                    {
                        lenght = length,
                        client_guid = req.nw_clientId,
                        FileByteStream = scenesData
                    };
                    // The transfer is started without waiting, so Export returns true before the
                    // scenes reach the service, and transfer failures do not change the result.
                    Task.Run(() => ReturnScenesToPoint(scenesStream, req));
                }
                // True is returned even when progress ended without completion and no scenes were
                // sent.
                return true;
            }
            catch (System.ServiceModel.FaultException e)
            {
                Log.Write($"On Export FaultException: {e.Message}");
            }
            catch (Exception e)
            {
                Log.Write($"On RRServiceRout.Export exception: {e.Message}");
            }
            return false;
        }

        private static async Task<bool> ReturnScenesToPoint(SceneStream scenesStream, ExportRequest2 req)
        {
            IRRService channel = null;
            try
            {
                // A streaming binding with a five-minute send limit carries the scene stream to
                // req.initialPoint.
                Binding binding = ShareBinding.CreateStreamingBinding();
                binding.SendTimeout = TimeSpan.FromMinutes(5);
                EndpointAddress address = new EndpointAddress(req.initialPoint);
                ChannelFactory<IRRService> factory = new ChannelFactory<IRRService>(binding, address);
                channel = factory.CreateChannel();


                Log.Write("Ready to save serialized scene. stream length is: " + scenesStream.lenght);

                channel.SetSceneStream(scenesStream);

                factory.Close();
                return true;
            }
            catch (Exception e)
            {
                Log.Write($"On ReturnScenesToPoint.Export exception: {e.Message}");
                // If the channel was created, the failure is reported back through OnError with
                // the client id; errors from that report are ignored.
                if (channel != null)
                {
                    RemotError err = new RemotError
                    {
                        clientId = req.nw_clientId,
                        ErrorMessageShort = "receiving error",
                        ErrorMessageFull = e.Message
                    };
                    try
                    {
                        channel.OnError(err);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return false;
        }

        private static async Task<double> SendProgressAsync(RemoteExport remoteExport, ExportRequest2 req)
        {
            int total = 0, progress = 0;
            double percent = 0.0;
            // Every 500 ms progress is read; a negative value or exactly 1.0 ends the loop without
            // sending, and otherwise total and progress are sent through a new channel each time.
            while (percent < 1.0)
            {
                try
                {
                    Thread.Sleep(500);
                    percent = remoteExport.GetProgress(out total, out progress);
                    if (percent < 0 || percent == 1.0)
                        break;

                    Binding binding = ShareBinding.CreateBinding();
                    binding.ReceiveTimeout = new TimeSpan(0, 30, 0);
                    binding.SendTimeout = new TimeSpan(0, 30, 0);
                    EndpointAddress address = new EndpointAddress(req.initialPoint);
                    ChannelFactory<IRRService> factory = new ChannelFactory<IRRService>(binding, address);
                    factory.CreateChannel().UpdateProgress(req.nw_clientId, total, progress);
                    factory.Close();
                }
                catch (FaultException e)
                {
                    // A FaultException is logged and polling continues, while any other exception
                    // ends reporting with -1, which Export treats as not complete.
                    Log.Write($"On SendProgressAsync.Export FaultException: {e.Message}");
                }
                catch (Exception e)
                {
                    Log.Write($"On SendProgressAsync.Export exception: {e.Message}");
                    return -1;
                }
            }
            // A value above 1.0 also ends the loop and is returned, and Export does not treat it
            // as complete.
            return percent;
        }
        #endregion
    }
}
