namespace DorviLin
{
    /// <summary>
    /// The app of the editor companion process (Belbevik's EditorMaster): a master client whose
    /// import and edit calls the ShareGUI makes through the service.
    /// </summary>
    public class AppEditorMasterClient : AppMasterClient
    {
        public AppEditorMasterClient(AppConfig config) : base(config)
        {
        }
    }
}
