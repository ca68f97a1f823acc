/*
 * Drives a scrolling list of the model's applied levels, with a text search, a pinned row for the
 * current level and a switch between base and survey offsets. Assigning Model hooks the level-list
 * and selection change events, and those events, the search filter, unit changes and scene phase
 * events all call FireRefreshRequest. Refresh repaints the pinned row and toolbar state, while
 * RefreshNodes walks every level, adding one row height for each unfiltered level and repainting
 * only the rows that overlap the given vertical window. Clicks on any row, including the pinned
 * one with id -2, set the model's selected level, and the offset mode is kept in PlayerPrefs.
 */
using amazon.lib;
using application.content.service;
using application.content.service.model;
using application.logic;
using application.serialization;
using aux;
using share.manager;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using ralveto;
using vim;
using vis.scripts.runtime.db;

namespace ui5
{
    public sealed class LevelsController : ListController
    {
        //[Inner Types]

        private sealed class LevelSearchRequest : SearchRequest5<LevelDef>
        {
            /// <summary>
            /// An empty request matches everything; otherwise a null level or one without a name is
            /// rejected. Only the name is lowercased, so a request of "level" matches a level named
            /// "Level 2".
            /// </summary>
            public override bool MatchFilter(LevelDef level)
            {
                if (string.IsNullOrEmpty(StringRequest))
                    return true;

                if (level == null)
                    return false;

                var t = level.name;
                if (string.IsNullOrEmpty(t))
                    return false;

                return t.ToLower().Contains(StringRequest);
            }

            public LevelSearchRequest(SimpleFilterViewImpl5 view, int orderId = 0) : base(view, orderId, true) { }
        }

        /// <summary>
        /// Base and Survey equal 0 and 1, the radio item ids used by Refresh and by the click
        /// handler. None is only the starting value, so the first assignment in Start always counts
        /// as a change.
        /// </summary>
        private enum OffsetModeEnum
        {
            None = -1,
            Base,
            Survey,
        }

        //[Constants]

        private const string offsetModeKey = "LevelsBasePointSaveStateKey";

        //[Fields]

        [Header("Toolbar")]
        [SerializeField]
        private SimpleFilterViewImpl5 searchFilter;
        [SerializeField]
        private Text noMatchesFoundElement;
        [SerializeField]
        private RadioGroup5 offsetModeGroupElement;
        [SerializeField]
        private LevelView currentLevelElement;

        /// <summary>
        /// Connected to the search request in Start; its IsActive flag decides whether
        /// IsNodeFiltered applies the filter at all.
        /// </summary>
        private FilterImpl<LevelDef> listFilter = new FilterImpl<LevelDef>();
        /// <summary>
        /// Total content height, kept as the largest total seen; it only grows until ResetHeight
        /// clears it on a level-list change, a cache reset or a pass that yields zero height.
        /// </summary>
        private float heightCache;
        private OffsetModeEnum _offsetMode = OffsetModeEnum.None;
        private MapModel _model;

        //Refresh Model

        protected override bool Refresh()
        {
            if (!base.Refresh())
                return false;

            RepaintCurrentLevel();
            offsetModeGroupElement.gameObject.SetActive(IsOffsetModePresent);
            // Any mode other than Base selects item 1, the survey option.
            offsetModeGroupElement.SelectedItemId = (uint)(OffsetMode == OffsetModeEnum.Base ? 0 : 1);
            // The "no matches" label shows only while a search is active and the height is zero,
            // that is when the filter hid every level.
            noMatchesFoundElement.gameObject.SetActive(Mathf.Approximately(heightCache, 0f) && IsSearchActive);
            return true;
        }

        protected override float RefreshNodes(float minY, float maxY)
        {
            // siblingIndex advances for every non-null level, filtered or not, while y advances
            // only for levels that pass the filter.
            int siblingIndex = 0;
            float y = 0f;
            var levels = Model.DBModel.OrderedAppliedLevels.Value;
            if (levels != null)
            {
                for (int i = 0; i < levels.Count; i++)
                {
                    var level = levels[i];
                    y = RefreshNode(i, level, y, minY, maxY, ref siblingIndex);
                }
            }

            // A zero total, from no levels or all levels filtered out, drops the cache so the list
            // collapses.
            if (y > 0f)
                heightCache = Mathf.Max(y, heightCache);
            else
                ResetHeight();

            return heightCache;
        }

        //[Refresh Model - Helpers]

        private float RefreshNode(int id, LevelDef level, float y, float minY, float maxY, ref int siblingIndex)
        {
            if (level == null)
                return y;

            if (!IsNodeFiltered(level))
            {
                var notch0 = y;
                var notch1 = y + elemHeight;

                // Repaints only rows that overlap the window but still counts the height of every
                // row. With elemHeight 40 and a window from 100 to 300, the row spanning 80 to 120
                // is repainted, while the row spanning 320 to 360 only adds its height.
                if (!(notch1 < minY || notch0 > maxY))
                    RepaintNode(id, level, y, siblingIndex);

                y = notch1;
            }

            siblingIndex++;
            return y;
        }

        private void RepaintNode(int id, LevelDef level, float y, int siblingIndex)
        {
            // A null result from Spawn, or a view that isn't a LevelView, leaves this row
            // unpainted but does not stop the pass.
            var element = this.Spawn(id, 0) as LevelView;
            if (element == null)
                return;

            bool isCurrentLevel = level == Model.SelectedLevel.Value;

            // The accumulated y is passed negated, the direction in which the rows are laid out.
            element.Refresh(-y, siblingIndex, 0, isCurrentLevel);
            element.Refresh(id);

            var offset = OffsetMode == OffsetModeEnum.Base ? level.offsetToBase : level.offsetToSurvey;
            element.Repaint(level, offset);
        }

        /// <summary>
        /// The pinned row sits at position 0 with id -2, which FindLevel maps back to
        /// Model.CurrentLevel when that row is clicked.
        /// </summary>
        private void RepaintCurrentLevel()
        {
            var currentLevel = Model.CurrentLevel;

            bool isCurrentLevel = Model.CurrentLevel == Model.SelectedLevel.Value;

            currentLevelElement.Refresh(0f, 0, 0, isCurrentLevel);
            currentLevelElement.Refresh(-2);

            var offset = OffsetMode == OffsetModeEnum.Base ? currentLevel.offsetToBase : currentLevel.offsetToSurvey;
            currentLevelElement.Repaint(currentLevel, offset);
        }

        //[Properties]

        private OffsetModeEnum OffsetMode
        {
            get
            {
                return _offsetMode;
            }
            set
            {
                // Skipping an unchanged value avoids rewriting the preference and requesting a
                // refresh.
                if (_offsetMode == value)
                    return;
                _offsetMode = value;
                PlayerPrefs.SetInt(offsetModeKey, (int)_offsetMode);
                FireRefreshRequest();
            }
        }

        private bool IsOffsetModePresent
        {
            get;
            set;
        }

        public MapModel Model
        {
            get
            {
                return _model;
            }
            set
            {
                // Assigning the same model again does nothing, so the handlers are not subscribed
                // twice.
                if (_model == value)
                    return;

                if (_model != null)
                {
                    _model.DBModel.OrderedAppliedLevels.OnChanged -= AppliedLevelsChangedHandler;
                    _model.SelectedLevel.OnChanged -= SelectedLevelChangedHandler;
                }

                _model = value;
                if (_model != null)
                {
                    // Handlers are added on each new model and removed from the previous
                    // one.
                    _model.DBModel.OrderedAppliedLevels.OnChanged += AppliedLevelsChangedHandler;

                    // The offset toggle is shown only for models where some level has a nonzero
                    // offset.
                    IsOffsetModePresent = DetermineIsOffsetModePresent(_model.DBModel.OrderedAppliedLevels.Value);

                    _model.SelectedLevel.OnChanged += SelectedLevelChangedHandler;
                }
                else
                {
                    IsOffsetModePresent = false;
                }

                // A different model means a different list, so the scroll position and the display
                // are reset.
                ResetScroll();
                FireRefreshRequest();
            }
        }

        //[Properties / Helpers]

        private bool DetermineIsOffsetModePresent(IEnumerable<LevelDef> levels)
        {
            if (levels == null)
                return false;

            foreach (var level in levels)
            {
                if (level == null)
                    continue;
                // A level with offsetToBase 0 and offsetToSurvey 3.5 is enough to return true.
                // Null levels are skipped, and an all-zero or empty list returns false.
                if (!Mathf.Approximately(level.offsetToBase, 0f) || !Mathf.Approximately(level.offsetToSurvey, 0f))
                    return true;
            }

            return false;
        }

        private LevelDef FindLevel(int id)
        {
            if (Model == null)
                return null;

            // -2 is the id of the pinned current-level row, not an index into the list.
            if (-2 == id)
                return Model.CurrentLevel;

            var levels = Model.DBModel.OrderedAppliedLevels.Value;
            // An id past the end yields null, which NodeWasClickedHandler then stores as the
            // selection.
            if (levels == null || id >= levels.Count)
                return null;

            return levels[id];
        }

        private bool IsNodeFiltered(LevelDef level)
        {
            if (!IsSearchActive)
                return false;
            return !listFilter.PassFilter(level);
        }

        private bool IsSearchActive
        {
            get
            {
                return listFilter.IsActive;
            }
        }

        private void ResetHeight()
        {
            heightCache = 0f;
        }

        protected override void ResetCaches()
        {
            ResetHeight();
        }

        //[Standard Methods]

        protected override void Start()
        {
            base.Start();

            //handle scene reload
            SceneLoader.Instance.SceneLoaded += delegate()
            {
                if (Scene.vimRoot != null)
                {
                    Scene.vimRoot.OnActivePhaseWasChanged += FireRefreshRequest;
                    Scene.vimRoot.OnPhaseFilterWasChanged += FireRefreshRequest;
                    Scene.vimRoot.OnScenePhaseStateWasChanged += FireRefreshRequest;
                }
            };

            //prepare search button and simple filter
            var searchParameters = new LevelSearchRequest(searchFilter);
            listFilter.ConnectRequest(searchParameters);
            listFilter.OnFilterChanged += FireRefreshRequest;

            // Only a stored Survey value restores Survey, and any other or missing value gives
            // Base. Because _offsetMode starts as None, this assignment always saves the value and
            // requests a refresh.
            OffsetMode = PlayerPrefs.GetInt(offsetModeKey, (int)OffsetModeEnum.Base) == (int)OffsetModeEnum.Survey ? OffsetModeEnum.Survey : OffsetModeEnum.Base;
            SettingsService.Instance.CurrentSettings.UnitsChanged += delegate(settings.UnitsEnum value)
            {
                FireRefreshRequest();
            };

            offsetModeGroupElement.OnItemWasClicked += delegate(ulong id)
            {
                // The clicked radio id is converted to the enum, with Base as the fallback.
                OffsetMode = EnumUtil.FromInt<OffsetModeEnum>(id, OffsetModeEnum.Base);
            };

            // The pinned row gets the same click wiring and controller link as the spawned rows.
            Initialize(currentLevelElement);
        }

        public override void Reset()
        {
            base.Reset();
            searchFilter.Clear();
        }

        /// <summary>
        /// Views that aren't LevelView are left unwired.
        /// </summary>
        protected override void Initialize(NodeView view)
        {
            var element = view as LevelView;
            if (element == null)
                return;
            element.OnWasClicked += NodeWasClickedHandler;
            element.Controller = this;
        }

        //[Hook / Handling Events]

        private void AppliedLevelsChangedHandler(IList<LevelDef> levels)
        {
            // The new list may be shorter, so the cached height is dropped and offset support is
            // rechecked before the refresh.
            IsOffsetModePresent = DetermineIsOffsetModePresent(levels);
            ResetHeight();
            FireRefreshRequest();
        }

        private void SelectedLevelChangedHandler(LevelDef selectedLevel)
        {
            FireRefreshRequest();
        }

        private void NodeWasClickedHandler(int nodeId)
        {
            if (Model == null)
                return;

            Model.SelectedLevel.Value = FindLevel(nodeId);
        }
    }
}
