namespace vimed {

    /// <summary>
    /// Pluggable interface for the Exporter
    /// Contains callbacks from exporting process
    /// </summary>
    public interface IExporter {
        /// <summary>
        /// Should return false if the loading should be skipped
        /// </summary>
        bool haveToProcess(string scene_name);
        void OnSetObjectsCount(int count);
        void OnSetMeshCount(int count);
        /// <summary>
        /// Both accessors are public, so either the plugin or the exporter can set it.
        /// </summary>
        bool IsCancel { get; set; }
        /// <summary>
        /// Called on scene reading begin. Return false when you need to cancel the scene export
        /// </summary>
        bool OnSceneBegin(SceneInst sceneInst, double unit_scale);
        bool OnSceneEnd(SceneInst sceneInst);
        /// <summary>
        /// OnGroupEnd takes no arguments, so a plugin needing the current group's properties must
        /// keep them from this call.
        /// </summary>
        bool OnGroupBigin(vim.ObjectDescripData props);
        bool OnGroupEnd();
        bool OnMeshData(MeshData mesh);
        bool OnObject(MeshObject obj);
        bool OnLevels(System.Collections.Generic.Dictionary<int, vimexp.Level> levels);
    }

}
