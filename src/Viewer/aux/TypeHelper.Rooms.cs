namespace aux
{
    public static partial class TypeHelper
    {
        /// <summary>A room's name: the title of its node in the scene hierarchy (empty when the hierarchy has none).</summary>
        public static string GetRoomName(this SceneBuilder2.ObjectColliderMem room)
        {
            if (room == null)
                return string.Empty;
            var node = scene.HierarchyLoader.Instance.GetSceneNode(room.hash_index);
            return node != null && node.Title != null ? node.Title : string.Empty;
        }
    }
}
