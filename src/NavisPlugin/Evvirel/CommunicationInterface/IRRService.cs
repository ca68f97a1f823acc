/*
 * Declares a WCF service contract whose operations let a client pass export requests, progress
 * counts, uploaded files, scene streams and errors to the service host and query it for results.
 */
using DorviLin;
using System.ServiceModel;


namespace Evvirel.CommunicationInterface
{
    /// <summary>
    /// Without an explicit Name, WCF uses the interface name as the contract name.
    /// </summary>
    [ServiceContract]
    public interface IRRService {
      [OperationContract]
      PointInformation GetPointInformation();

      [OperationContract]
      void ShowServiceWindow(ExportRequest exportReuest);

      [OperationContract]
      ExportRequest GetApprovedRequest();

      [OperationContract]
      int InitializeSlavePoint(ExportRequest2 exreq2);

      [OperationContract]
      ExportRequest2 RegisterInLocalPoint(int cadId);

      [OperationContract]
      bool Kill_CAD_Task(int processId);

      [OperationContract]
      void UploadFile(RemoteFileInfo request);

      /// <summary>
      /// Reports progress for the client identified by the Guid as items processed out of items
      /// total.
      /// </summary>
      [OperationContract]
      void UpdateProgress(System.Guid client_guid, int itemsProcessed, int itemsTotal);

      [OperationContract]
      void SetSceneStream(SceneStream scene_stream);

      [OperationContract]
      isDataAvailable HasReadyScenes(System.Guid bossId);

      [OperationContract]
      void OnError(RemotError rer);
    }
}
