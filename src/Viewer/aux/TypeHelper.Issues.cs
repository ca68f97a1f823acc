using System.Linq;
using vim;

namespace aux
{
    public static partial class TypeHelper
    {
        /// <summary>The name of an issue field as the issue messages show it (localized).</summary>
        public static string change2string(SMarker.Field field)
        {
            switch (field)
            {
                case SMarker.Field.Title: return UserText.GetLocalizedString("title");
                case SMarker.Field.Status: return UserText.GetLocalizedString("status");
                case SMarker.Field.Assigned: return UserText.GetLocalizedString("assignee");
                case SMarker.Field.Reporter: return UserText.GetLocalizedString("reporter");
                case SMarker.Field.WatcherS: return UserText.GetLocalizedString("watchers");
                case SMarker.Field.Visibility: return UserText.GetLocalizedString("visibility");
                case SMarker.Field.Tags: return UserText.GetLocalizedString("tags");
                case SMarker.Field.Deadline: return UserText.GetLocalizedString("deadline");
                case SMarker.Field.Priority: return UserText.GetLocalizedString("priority");
                case SMarker.Field.Markups: return UserText.GetLocalizedString("markups");
                case SMarker.Field.Camera: return UserText.GetLocalizedString("viewpoint");
                case SMarker.Field.Snapshot: return UserText.GetLocalizedString("screenshot");
                default: return UserText.GetLocalizedString(field.ToString().ToLowerInvariant());
            }
        }

        /// <summary>The name of a room object: its "Name" property (empty when it has none).</summary>
        public static string GetRoomName(this SceneBuilder2.ObjectColliderMem room)
        {
            if (room == null || SceneBuilder.Instance == null)
            {
                return string.Empty;
            }
            var properties = SceneBuilder.Instance.Obj_LoadProperties(room);
            var name = properties != null ? properties.FirstOrDefault(p => p.key == "Name") : null;
            return name != null && name.value != null ? name.value.Trim() : string.Empty;
        }
    }
}
