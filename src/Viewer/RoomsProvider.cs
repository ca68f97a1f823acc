/*
 * Tracks the rooms of the loaded scene with the level each belongs to, and answers which rooms lie
 * on a given level. Awake subscribes to the scene loader. On load, level definitions are indexed
 * by name, each room from the scene's rooms semantic layer is wrapped with its level's elevation
 * and id, and roomsChanged is raised with the raw room list. On close, the indexes are cleared.
 * Level queries filter the wrappers either by level id or by height relative to the camera or to a
 * level's elevation.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VectorVisualization.Scene;

public class RoomsProvider : MonoBehaviour
{
    public static RoomsProvider Instance { get { return aux.Singleton<RoomsProvider>.Instance; } }
    /// <summary>
    /// Starts with an empty handler so it can be raised without a null check, even with no
    /// subscribers.
    /// </summary>
    public event System.Action<List<SceneBuilder2.ObjectColliderMem>> roomsChanged =
        delegate (List<SceneBuilder2.ObjectColliderMem> a) { return; }; //never null

    private Dictionary<string, vim.LevelDef> levels;
    private List<RoomWrapper> roomObjects;

    private int roomsLayerID = -1;
    private CameraPositionProvider cameraPositionProvider;

    private void Awake()
    {
        cameraPositionProvider = GetComponent<CameraPositionProvider>();

        levels = new Dictionary<string, vim.LevelDef>();
        roomObjects = new List<RoomWrapper>();

        SceneLoader.Instance.SceneClosed += OnSceneClosed;
        SceneLoader.Instance.SceneLoaded += OnSceneLoaded;
    }

    public List<SceneBuilder2.ObjectColliderMem> GetAllRoomObjects()
    {
        return roomObjects.Select(room => room.ObjectLink).ToList();
    }

    public List<SceneBuilder2.ObjectColliderMem> GetObjectsForLevel(int levelID)
    {
        List<SceneBuilder2.ObjectColliderMem> result =
            new List<SceneBuilder2.ObjectColliderMem>();

        // Without a CameraPositionProvider on this object, the query returns an empty list for any
        // level.
        if (cameraPositionProvider == null)
            return result;
        float currentCameraElevation = cameraPositionProvider.GetCurrentCameraElevation();

        foreach (var room in roomObjects)
        {
            // Level -1 selects rooms near the camera's current elevation rather than a level. With
            // the camera at 10, a room at elevation 5 passes and one at 20 does not.
            if (levelID == -1)//All level
            {
                if (IsObjectMatchHeight(room.Elevation, currentCameraElevation))
                    result.Add(room.ObjectLink);
            }
            else
                if (room.LevelID >= 0)
                {
                    if (room.LevelID == levelID)
                        result.Add(room.ObjectLink);
                }
                else
                    if (IsObjectMatchLevel(room.ObjectLink, levelID))
                    result.Add(room.ObjectLink);
        }

        return result;
    }

    public bool IsObjectMatchLevel(SceneBuilder.Obj obj, int levelID)
    {
        // Uses the first level with this id; with no such level, the object never matches.
        foreach (var level in levels.Values)
        {
            if (level.id == levelID)
            {
                Vector3 position;
                SceneBuilder.Instance.Obj_ComputePos(obj, out position);
                return IsObjectMatchHeight(position.y, level.elevation);
            }
        }
        return false;
    }

    /// <summary>
    /// Need to display objects which in range of current flor
    /// </summary>
    public bool IsObjectMatchHeight(float objY, float height)
    {
        var relativeElevation = objY - height;

        // from 3 meters below to 1 meter above, in feet
        return relativeElevation > -9.84252f && relativeElevation < 3.28084f;
    }

    #region Handle Scene

    private void OnSceneLoaded()
    {
        //Получение и обработка инфы о уровнях
        List<vim.LevelDef> levelsList = SceneBuilder.Instance.Levels;
        if (levelsList != null)
        {
            foreach (var level in levelsList)
            {
                string name = level.name;
                // Duplicate level names keep the first definition. The levels dictionary is not
                // cleared here, so this depends on OnSceneClosed having run before a new load.
                if (levels.ContainsKey(name))
                {
                    Debug.LogWarningFormat(" Level with duplicate names:{0} ", level.name);
                }
                else
                {
                    levels.Add(name, level);
                }
            }
        }

        //Получение и обработка инфы о комнатах
        roomObjects = new List<RoomWrapper>();

        if (SceneBuilder2.Instance == null)
        {
            roomsChanged(new List<SceneBuilder2.ObjectColliderMem>());
            return;
        }

        roomsLayerID = SceneBuilder2.Instance.sceneDef.roomsIndexInSemanticTypes;
        if (roomsLayerID >= 0)
        {
            var rooms = SceneBuilder2.Instance.GetLayersObjectList(roomsLayerID);

            foreach (var room in rooms)
            {
                var roomWrapper = new RoomWrapper(room);
                float elevation = 0.0f;
                int id = -1;
                // A room whose level name is unknown keeps elevation 0 and id -1, which makes
                // GetObjectsForLevel fall back to the position check.
                if (levels.ContainsKey(roomWrapper.Level))
                {
                    elevation = levels[roomWrapper.Level].elevation;
                    id = levels[roomWrapper.Level].id;
                }
                else
                    Debug.LogError(" Level is missing: " + roomWrapper.Level);
                roomWrapper.Elevation = elevation;
                roomWrapper.LevelID = id;
                roomObjects.Add(roomWrapper);
            }
            roomsChanged(rooms);
        }
        else
            roomsChanged(new List<SceneBuilder2.ObjectColliderMem>());
    }

    void OnSceneClosed()
    {
        levels.Clear();
        roomObjects.Clear();
        roomsLayerID = -1;
    }

    private class RoomWrapper
    {
        public SceneBuilder2.ObjectColliderMem ObjectLink { get; private set; }

        public string Level { get; private set; }
        public int LevelID { get; set; }
        public float Elevation { get; set; }

        public RoomWrapper(SceneBuilder2.ObjectColliderMem room)
        {
            this.ObjectLink = room;

            // A negative level_index means the level name comes from the room's "level"
            // description entry instead of the scene's level list.
            if (room.level_index < 0)
                Level = ObjectDescriptionHelper.GetDescriptionKeyValue(room, "level");
            else
                Level = SceneBuilder.Instance.Levels[room.level_index].name;
        }
    }

    #endregion
}
