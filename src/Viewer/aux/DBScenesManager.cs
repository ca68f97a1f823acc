/*
 * Keeps the database scenes of the loaded scene, the scene id whose levels and grids are applied,
 * those levels and grids, and the rooms layer, and raises OnWasChanged when any of them changes.
 * ReloadScenes is the entry point. It clears everything, indexes scenes by unique id, creates the
 * visual settings model, loads levels and grids for the applied id, then reads rooms from
 * SceneBuilder2. Changing AppliedGridAndLayersSceneId later stores the id in the settings model
 * and reloads levels and grids. Subscribers stay attached across Reset; only ResetEvents drops
 * them.
 */
using System;
using System.Collections.Generic;
using project;
using project.settings;
using UnityEngine;
using VectorVisualization.Scene;
using vim;

namespace aux
{
    /// <summary>
    /// Управляет DBScene
    /// </summary>
    public sealed class DBScenesManager
    {

        /// <summary>
        /// Зарезервированный id, который значит, что применимо при подсветке текущефй сцены
        /// </summary>
        public const ulong AllScenesId = ulong.MaxValue;

        #region DBScenes

        private IDictionary<ulong, DBSceneModel> _scenes;

        /// <summary>
        /// Null after Reset until the first scene is added, so a scene definition without database
        /// scenes leaves it null.
        /// </summary>
        public IDictionary<ulong, DBSceneModel> Scenes => this._scenes;


        #endregion DBScenes

        #region AppliedGridAndLayersSceneId

        private VisualTabModelImpl _visualSettingsModel;
        private VisualTabModelImpl VisualSettingsModel
        {
            get => _visualSettingsModel;
            set
            {
                if (_visualSettingsModel == value)
                    return;

                _visualSettingsModel = value;
            }
        }

        public ulong AppliedGridAndLayersSceneId
        {
            get
            {
                // Without a settings model the getter stays at AllScenesId, so setting another id
                // then reloads levels and grids for AllScenesId.
                if (VisualSettingsModel == null)
                    return AllScenesId;

                return VisualSettingsModel.AppliedGridAndLayersSceneId;
            }
            set
            {
                if (AppliedGridAndLayersSceneId == value)
                    return;

                if (null != VisualSettingsModel)
                {
                    VisualSettingsModel.AppliedGridAndLayersSceneId = value;
                    // If applying the settings returns null, the model is reverted and the levels,
                    // grids and event all stay unchanged.
                    if (null == VisualSettingsModel.ApplyChanges())
                    {
                        VisualSettingsModel.Revert();
                        return;
                    }
                }
                // Reads the id back through the getter, so the reload uses whatever the model now
                // holds.
                GetAppliedLayersAndGrids(AppliedGridAndLayersSceneId);

                FireOnWasChanged();
            }
        }
        #endregion AppliedGridAndLayersSceneId

        public DBSceneModel FindDBScene(ulong id)
        {
            // The reserved id never maps to a scene.
            if (id == AllScenesId)
                return null;

            if (null == Scenes || Scenes.Count == 0)
                return null;

            DBSceneModel result;
            if (!Scenes.TryGetValue(id, out result))
                return null;

            return result;
        }

        #region OnWasChanged

        public event Action OnWasChanged;

        private void FireOnWasChanged()
        {
            OnWasChanged?.Invoke();
        }
        #endregion OnWasChanged

        #region Level

        public IList<LevelDef> OrderedAppliedLevels
        {
            get
            {
                return _orderedAppliedLevels;
            }
        }

        public IList<LevelDef> AppliedLevels
        {
            get
            {
                return _originalAppliedLevels;
            }
            private set
            {
                // Compares by reference, so assigning a different list with the same levels still
                // rebuilds the ordered copy and raises the event.
                if (_originalAppliedLevels == value)
                    return;

                _originalAppliedLevels = value;
                _orderedAppliedLevels = FormOrderedLevelsList(_originalAppliedLevels);
                FireOnWasChanged();
            }
        }
        IList<LevelDef> _orderedAppliedLevels;
        IList<LevelDef> _originalAppliedLevels;
        #endregion Level

        #region Level
        public const int InvalidLevelId = -1;
        public const int CurrentLevelId = -2;




        sealed class LevelComparer : IEqualityComparer<LevelDef>
        {
            public bool Equals(LevelDef x, LevelDef y)
            {
                // Levels are equal when their names match and their elevations are approximately
                // equal. Hashing by name alone keeps equal levels in the same bucket.
                if (x.name != y.name)
                    return false;

                if (!Mathf.Approximately(x.elevation, y.elevation))
                    return false;

                return true;
            }

            public int GetHashCode(LevelDef obj)
            {
                return obj.name.GetHashCode();
            }
        }

        IList<LevelDef> FormOrderedLevelsList(IEnumerable<LevelDef> collecttion)
        {
            if (collecttion == null)
                return null;
            // The set keeps the first of each duplicate. Sorting by ascending elevation then turns
            // A at 0, A at 0, B at 3, C at -3 into C, A, B.
            var hash = new HashSet<vim.LevelDef>(collecttion, new LevelComparer());
            LevelDef[] result = new LevelDef[hash.Count];
            hash.CopyTo(result);
            Array.Sort(result, (l1, l2) => l1.elevation.CompareTo(l2.elevation));
            return result;
        }
        #endregion Level

        List<GridDef> _appliedGrids;
        public List<GridDef> AppliedGrids
        {
            get
            {
                return _appliedGrids;
            }
            private set
            {
                if (_appliedGrids == value)
                    return;

                _appliedGrids = value;
                FireOnWasChanged();
            }
        }

        void GetAppliedLayersAndGrids(ulong sceneId)
        {
            List<vim.LevelDef> ls;
            List<vim.GridDef> gs;
            // When the project has no levels and grids for this id, the current SceneBuilder's
            // lists are used, or null if there is no SceneBuilder.
            if (!LoadedProject.Instance.Prj4_GetSceneLevelsAndGrids(sceneId, out ls, out gs))
            {
                ls = SceneBuilder.Instance != null ? SceneBuilder.Instance.Levels : null;
                gs = SceneBuilder.Instance != null ? SceneBuilder.Instance.Grids : null;
            }
            // Each setter raises OnWasChanged if its list changed, so one reload can raise the
            // event twice.
            this.AppliedLevels = ls;
            this.AppliedGrids = gs;

        }

        #region Room
        IList<SceneBuilder2.ObjectColliderMem> _rooms;
        //filtered by AppliedLayersAndGrids.AppliedLevel
        public IList<SceneBuilder2.ObjectColliderMem> Rooms
        {
            get
            {
                return _rooms;
            }
            set
            {
                if (_rooms == value)
                    return;

                _rooms = value;

                FireOnWasChanged();
            }
        }

        #endregion Room

        #region Events Subscribe
        public void Subscribe()
        {
        }

        public void Unsubscribe()
        {
        }

        #endregion

        public void Reset()
        {
            // Assigns the backing fields directly, so clearing does not raise OnWasChanged.
            _scenes = null;
            _rooms = null;
            _appliedGrids = null;
            _originalAppliedLevels = null;
            _orderedAppliedLevels = null;

            _visualSettingsModel = null;
        }
        public void ResetEvents()
        {
            this.OnWasChanged = null;
        }

        public void ReloadScenes()
        {
            Reset();

            if (SceneBuilder2.Instance == null)
                return;

            var sceneDBs = SceneBuilder2.Instance.sceneDef.db_scenes;
            foreach (var item in sceneDBs)
            {
                // Duplicate unique ids in the scene definition keep the first scene and only log a
                // warning.
                var item2 = FindDBScene(item.unique_id);
                if (item2 != null)
                {
                    Debug.LogWarningFormat("duplicated scene: {0}:{1}", item2.Id, item2.Title);
                    continue;
                }

                Add(item);
            }

            VisualSettingsModel = new VisualTabModelImpl(LoadedProject.Instance);
            // Assigns the model's own id, which equals the getter's value, so the setter returns
            // early. The explicit reload on the next line is what loads levels and grids. The
            // fallback unchecked cast of -1 equals AllScenesId.
            AppliedGridAndLayersSceneId = VisualSettingsModel != null ? VisualSettingsModel.AppliedGridAndLayersSceneId : unchecked((ulong)-1L);

            GetAppliedLayersAndGrids(AppliedGridAndLayersSceneId);

            UpdateRooms(SceneBuilder2.Instance);
            // Fires once more after everything is rebuilt, even if none of the setters fired.
            FireOnWasChanged();
        }

        DBSceneModel Add(DBSceneDef data)
        {
            if (null == data)
                return null;

            var id = data.unique_id;
            DBSceneModel sch;
            // A repeated id returns the existing model instead of replacing it.
            if (null != _scenes && _scenes.TryGetValue(id, out sch))
            {
                var sch2 = sch;
                Debug.LogFormat("duplicate in scenes: {0}|'{1}'", id, sch2 != null ? sch2.Title : string.Empty);
                return sch;
            }

            sch = new DBSceneModel(data);
            if (null == _scenes)
                _scenes = new Dictionary<ulong, DBSceneModel>(20);
            _scenes.Add(id, sch);

            return sch;
        }

        void UpdateRooms(SceneBuilder2 builder)
        {
            int roomIndex = builder.sceneDef.roomsIndexInSemanticTypes;
            // A negative rooms index means the scene has no rooms layer, which leaves Rooms null.
            Rooms = roomIndex >= 0 ? builder.GetLayersObjectList(roomIndex) : null;
        }
    }
}
