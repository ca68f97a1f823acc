/*
 * Scene2 turns clicks and double clicks in the 3D view into actions, keeps the SceneBuilder
 * updated each frame, and can move the camera to a point picked by a ray. Each click handler
 * builds a ray, from the VR controller when VR is forced or from the screen point otherwise.
 * GetHit reduces that ray to one ranked HitData, and the handler then acts on its hitType: issue
 * markers, multiselect highlighting, the object tree with its tooltip, or the section cut.
 * Screenshot requests are deferred to the end of the frame through a coroutine. The marker and
 * section layer indices are looked up once and cached in static fields.
 */
using UnityEngine;

using System.Collections.Generic;
using System;
using aux;
using application.logic;
using scene;
using ui.screens;
using ui5;

/// <summary>
/// Extends Scene with a SceneBuilder that provides scene objects.
/// </summary>
public class Scene2 : Scene
{
    /// <summary>
    /// One candidate result of a ray cast; only the fields that belong to its hitType are filled
    /// in, so sceneObj, clashObj and issueObj may be null.
    /// </summary>
    public class HitData : IComparable<HitData>
    {
        public float    distance;
        public bool     fallThrough;
        public Vector3  normal;
        public Color    color;
        public eHitType hitType = eHitType.NONE;
        public object   sceneObj;
        public SceneBuilder.Obj     clashObj;
		public SceneIssueBase   issueObj;

        /// <summary>
        /// Sorting puts every fallThrough hit before every other hit, whatever the distances, and
        /// orders hits with the same flag nearest first. For example, a clash hit at 10 sorts ahead
        /// of a scene object at 2.
        /// </summary>
        public int CompareTo(HitData other)
        {
            if (this.fallThrough != other.fallThrough)
            {
                if (this.fallThrough) return -1;
                else return 1;
            }
            return distance.CompareTo(other.distance);
        }
    }

    public enum eHitType
    {
        NONE,
        SCENE_OBJ,
        CLASH_OBJECT,
        ISSUE,
        SHEET_TILE
    }

    private static int _layerMarkersS = 0;
    public static int layerMarkersS
    {
        get
        {
            // Zero marks the value as not yet looked up, so the name lookup runs only on first
            // read.
            if (_layerMarkersS == 0)
                _layerMarkersS = LayerMask.NameToLayer("markers");
            return _layerMarkersS;
        }
    }

    private static int _layerSectionS = 0;
    public static int layerSectionS
    {
        get
        {
            if (_layerSectionS == 0)
                _layerSectionS = LayerMask.NameToLayer("sectionCut");
            return _layerSectionS;
        }
    }

    private ObjectHighlighter highlighter
    {
        get { return Singleton<ObjectHighlighter>.Instance; }
    }


    #region unity_methods

    /// <summary>
    /// The scene builder is advanced before the base update, and the applied viewpoint is checked
    /// only after both have run.
    /// </summary>
    protected override void Update()
    {
        UpdateSceneBuilder();
        base.Update();
        ViewpointsManager.CheckAppliedViewpointState();
    }

    private void UpdateSceneBuilder()
	{
		if (SceneBuilder.Instance == null || !SceneBuilder.Instance.IsOpened)
			return;

		// Thread-shared data is refreshed first so that SceneBuilder.Update sees the current
		// values.
		UpdateThreadSafeData();
		SceneBuilder.Instance.Update();
	}

	#endregion

	/// <summary>
	/// Returns true only when a multiselect click found an object or a single click hit an issue
	/// marker. Clicks are ignored when there is no 3D camera, on screens other than scene, map and
	/// 3D stamps, or while stamps mode blocks scene clicks.
	/// </summary>
	public override bool InteractWithScene(Vector3 position)
	{
		if (UnityHelpers.Camera3d == null)
			return false;

		ScreensEnum current = controller.CurrentState;
		if (current != ScreensEnum.SCENE_SCREEN && current != ScreensEnum.MAP_SCREEN && current != ScreensEnum.STAMPS_3D_SCREEN)
			return false;

		if (LSingleton<StampsMode3D>.Instance.IsSceneBlockClick())
			return false;

        Ray ray;
        if (VRManager.VRForced)
        {
            ray = Scene.singleton<VRManager>().RayCast();
        }
        else
        {
            ray = UnityHelpers.Camera3d.ScreenPointToRay(position);
        }

        HitData hit;
        GetHit(ray, out hit);

		bool hitNotEmpy = false;
		if (IsMultiselectClick)
		{
			hitNotEmpy = HandleMultiselect(hit);
		}
		else
		{
			// A single click first clears object information and, unless the issue tracker is
			// visible, any highlighting, before it acts on the new hit.
			ResetObjectInformation();
			if (!Singleton<IssueTrackerScreen>.Instance.Visible)
				ObjectHighlighter.Instance.RemoveHighlighting();

			if (hit != null && hit.hitType == eHitType.ISSUE)
            {
                HandleIssueClick(hit);
                hitNotEmpy = true;
            }
			else if (hit == null || hit.hitType != eHitType.ISSUE)
				HandleNotIssueClicked();
		}

		return hitNotEmpy;
	}

	private void HandleNotIssueClicked()
	{
        if (LSingleton<StampsMode3D>.Instance.IsSceneClickHandler())
            LSingleton<StampsMode3D>.Instance.HandleClickInScene(null);
    }

    /// <summary>
    /// In stamps click mode the marker's component goes to stamps; otherwise the marker itself
    /// handles the press. In VR the GUI is shown again only for issues that are not clashes.
    /// </summary>
    private void HandleIssueClick(HitData hitData)
	{
		SceneIssueBase obj = hitData.issueObj;
		bool ifRayHitNotEmpty = obj != null;
		if (ifRayHitNotEmpty)
        {
            if (LSingleton<StampsMode3D>.Instance.IsSceneClickHandler())
            {
                MarkerComponent markerCmp = obj.mcomp;
                LSingleton<StampsMode3D>.Instance.HandleClickInScene(markerCmp);
            }
            else
            {
                Scene.singleton<Markers2>().HandleMarkerMouseDown(obj);
            }

            if (VRManager.VRForced && !obj.IsClash()) Scene.singleton<VRGUI>().ShowGuiIfItsHidden(false);
        }
	}

    /// <summary>
    /// Only scene objects and clash objects take part in a multiselect; any other hit type, or a
    /// null hit, returns false and changes nothing.
    /// </summary>
    private bool HandleMultiselect(HitData hitData)
    {
        bool hitNotEmpty = false;

        if (hitData != null)
        {
            SceneBuilder.Obj obj = null;
            switch (hitData.hitType)
            {
                case eHitType.SCENE_OBJ:
                    obj = hitData.sceneObj as SceneBuilder.Obj;
                    break;
                case eHitType.CLASH_OBJECT:
                    obj = hitData.clashObj;
                    break;
                default:
                    break;
            }

            if (obj != null)
            {
                hitNotEmpty = true;

                List<ObjectHighlighter.HighlightData> currentHightedNonMultiSelect = highlighter.GetCurrentHightedNonMultiSelect();

                // Existing highlights are removed from the view but stay in the captured list, so
                // the callback below can restore them.
                bool hasMultiSelectHighlights = currentHightedNonMultiSelect.Count > 0;
                if (hasMultiSelectHighlights)
                {
                    highlighter.RemoveHighlighting();
                }

                ResetObjectInformation();

                if (highlighter != null)
                {
                    Action<List<ObjectHighlighter.HighlightData>> toggleHighLight = (highlights) =>
                    {
                        //wrapping actual highlights with already existing non multiselect highlight:
                        if (highlighter != null)
                        {
                            highlights.AddRange(currentHightedNonMultiSelect);
                            highlighter.ToggleObjectHightlight(highlights);
                        }
                    };
                    // Relatives are collected asynchronously in blue, and the callback may run
                    // after this method has returned. It appends the captured highlights so that
                    // one toggle covers both the old and the new set.
                    highlighter.GetRelativesAsync(obj, Color.blue, false, false, toggleHighLight);
                }
                DisableScreenshot.Call();
            }
        }

        return hitNotEmpty;
    }
    
	#region input

	/// <summary>
	/// A double click acts only on the scene, ruler and section cut screens; on the ruler screen it
	/// casts the ray but changes nothing.
	/// </summary>
	public override void InteractWithSceneDoubleClick(Vector3 position)
	{
		if (UnityHelpers.Camera3d == null)
			return;

		ScreensEnum current = controller.CurrentState;
		bool toReturn = (current != ScreensEnum.SCENE_SCREEN && current != ScreensEnum.RULER_SCREEN && current != ScreensEnum.SECTION_CUT);
		if (toReturn)
			return;

        Ray ray;
        if (VRManager.VRForced)
        {
            ray = Scene.singleton<VRManager>().RayCast();
        }
        else
        {
            ray = UnityHelpers.Camera3d.ScreenPointToRay(position);
        }

        HitData hit;
		GetHit(ray, out hit);

		// With the issue tracker open, a double click on a clash object switches to 3D issue mode
		// and shows its tooltip. A double click anywhere else toggles the tracker's full-screen
		// state.
		if (Scene.singleton<IssueTrackerScreen>().Visible && UnityHelpers.Camera3d != null)
		{
			if (hit != null && hit.hitType == eHitType.CLASH_OBJECT)
			{
				var clashObj = hit.clashObj;

				if (Scene.singleton<ToggleIssueModes>().current != ToggleIssueModes.Mode.Mode3D)
				{
					Scene.singleton<ToggleIssueModes>().ForceRefresh(ToggleIssueModes.Mode.Mode3D);
				}

				ToolTip.Instance.ShowWithIssueTraker(clashObj);

                if (VRManager.VRForced) Scene.singleton<VRGUI>().ShowGuiIfItsHidden(false);
            }
			else
			{
				Scene.singleton<SceneScreen>().ToggleIssueTrackerFullScreen();
			}
		}
		else
		{
			SceneBuilder.Obj sceneObj = null;
			if (hit != null && hit.hitType == eHitType.SCENE_OBJ)
			{
				sceneObj = hit.sceneObj as SceneBuilder.Obj;
			}

			if (current != ScreensEnum.RULER_SCREEN)
			{
				if (current == ScreensEnum.SECTION_CUT)
				{
					// In section cut mode the cut is moved using the screen position, not the hit.
					Scene.singleton<SectionPlaneModel>().TryRepositoinCut(position);
				}
				else
				{
					if (!Scene.singleton<SectionBoxModel>().IsInteractable)
					{
						// When no tooltip is shown, a hit object is revealed in the object tree
						// grouped by category. The object's hash code is used as the key to find
						// its tree node.
						if (!ToolTip.Instance.IsActive)
						{
							if (sceneObj != null)
							{
								if (!SceneObjectTreePanel.Instance.ui3Panel.Visible)
								{
									SceneObjectTreePanel.Instance.IsMinimized = true;
									Singleton<RightPanel>.Instance.Child = null;
									Singleton<RightPanel>.Instance.Child = SceneObjectTreePanel.Instance.ui3Panel;
								}

								TreeType = TreeTypeEnum.ByCategory;

								vimRoot.GetObjectTree(TreeType);

								SceneNode node = HierarchyLoader.Instance.GetSceneNode(sceneObj.GetHashCode());
								SceneObjectTreePanel.Instance.Controller.ExpandNode(node);
							}

							// The tree panel's left border is passed as a width to the tooltip.
							// The tooltip is set even when sceneObj is null, and whether it then
							// becomes active decides whether the object is backlit.
							int width = (int)SceneObjectTreePanel.Instance.LeftBorderX;
                            ToolTip.Instance.SetSceneObject(sceneObj, width, false);

                            if (ToolTip.Instance.IsActive)
							{
								ToolTip.Instance.BacklightObject(sceneObj, true);

								Statistics.AddStat(vim.StatActionType.ObjectInformationShow);

                                if (VRManager.VRForced) Scene.singleton<VRGUI>().ShowGuiIfItsHidden(false);
                            }
							else
							{
								ToolTip.Instance.BacklightObject(null, false);
							}

						}
						else
						{
							// When a tooltip is already open, a double click closes it, restores
							// normal scene visibility and clears the tree selection.
							Debug.LogFormat("_________________________________ double click, object info is visible: {0}", ToolTip.Instance.IsActive);
							ToolTip.Instance.BacklightObject(null, false);
							ToolTip.Instance.IsActive = false;
							SceneVisibility = SceneVisibilityEnum.Normal;
							if (SceneObjectTreePanel.Instance.IsVisible)
								SceneObjectTreePanel.Instance.Controller.SelectedNodeId = NodeId.InvalidRoot;
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Waiting until the end of the frame lets the capture use the finished frame. The capture is
	/// then skipped if the scene builder has closed, if igloo or sublime mode is active, or if VR
	/// is forced.
	/// </summary>
	private System.Collections.IEnumerator renderMakeScreenshot()
	{
		yield return new WaitForEndOfFrame();
		if (SceneBuilder.Instance == null || !SceneBuilder.Instance.IsOpened)
			yield break;

		if (singleton<ViewerIglooControllerBridge>().iglooModeIsActive || singleton<SublimeViewerBridge>().IsActive)
			yield break;

		if (VRManager.VRForced)
			yield break;

		SceneBuilder.Instance.renderMakeScreenshot();
	}

	/// <summary>
	/// Generates a screenshot. This may be called from anywhere,
	/// but the actual screenshot will be generated at the end of the frame.
	/// </summary>
	public void renderScreenShotRequest()
	{
		StartCoroutine(renderMakeScreenshot());
	}

	/// <summary>
	/// Places the camera at standing height near the point the ray hits, keeping its current
	/// forward direction and using world up. From the hit point P, it casts down from 0.7·height
	/// along the surface normal. If a floor is found within height of P and there is headroom, the
	/// camera goes to floor plus height; otherwise it goes to P plus 0.7·height along the normal.
	/// With height 1.7, a wall hit starts the floor ray 1.19 out.
	/// </summary>
	public static void TeleportByRay(Ray ray)
	{
		var sbInst = SceneBuilder.Instance;
		if (sbInst != null)
		{
			SceneBuilder.RaycastHitObj raycastHit;
			if (sbInst.Raycast(ray, out raycastHit) || Scene.RaycastClash(ray, true, out raycastHit) != null)
			{
				Vector3 normal = raycastHit.normal;
				// A hit on a back face has its normal flipped, so the offset points toward the
				// side the ray came from.
				if (raycastHit.backface) normal = -normal;

				float height = Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight;

				Vector3? newCameraPosition = null;

				Ray rayToFloor = new Ray(raycastHit.point + 0.7f * height * normal, Vector3.down);

				SceneBuilder.RaycastHitObj raycastFloorHit;
				if (sbInst.Raycast(rayToFloor, out raycastFloorHit) || Scene.RaycastClash(rayToFloor, true, out raycastFloorHit) != null)
				{
					if ((raycastFloorHit.point - raycastHit.point).magnitude < height)
					{
						Ray rayToAbove = new Ray(raycastFloorHit.point + Vector3.up * 0.1f, Vector3.up);

						SceneBuilder.RaycastHitObj raycastAboveHit;

						bool closeUpHit = sbInst.Raycast(rayToAbove, out raycastAboveHit) || Scene.RaycastClash(rayToAbove, true, out raycastAboveHit) != null;

						// There is room to stand if nothing is hit above the floor, or if the
						// first thing above is more than one height away. For example, with height
						// 1.7, a ceiling 2.5 above the floor passes and one 1.5 above fails.
						if (!closeUpHit || (closeUpHit && (raycastAboveHit.point - raycastFloorHit.point).magnitude > height))
						{
							newCameraPosition = raycastFloorHit.point + Vector3.up * height;
						}
					}
				}

				if (!newCameraPosition.HasValue)
					newCameraPosition = raycastHit.point + normal * 0.7f * height;

				Vector3 forward = UnityHelpers.Camera3d.transform.forward;
				UnityHelpers.SetCameraTransformation(newCameraPosition.Value, forward, Vector3.up, false);
			}
		}
	}

	#endregion

	/// <summary>
	/// Returns the single best hit for a click. A clash issue marker wins at once and skips every
	/// other cast. Any clash object hit, being fallThrough, then prevents the scene object cast.
	/// Otherwise non-clash markers and scene objects compete by distance.
	/// </summary>
	public static bool GetHit(Ray ray, out HitData hit)
	{
		hit = null;
		
		List<HitData> hits = new List<HitData>();

		// Hits are limited to the far clip plane, and Camera3d must be non-null because this is
		// not checked here.
		float maxDistance = UnityHelpers.Camera3d.farClipPlane;
		RaycastHit hitResult;

        // Only the nearest collider on the markers layer is examined, so a marker hidden behind
        // another marker is never found.
        if (Physics.Raycast(ray, out hitResult, maxDistance, 1 << layerMarkersS))
		{
			SceneIssueBase issue = hitResult.collider.GetComponent<SceneIssueBase>();
			if (issue != null)
			{
				HitData issueHit = new HitData
				{
					distance = hitResult.distance,
					fallThrough = issue.IsClash(),
					normal = hitResult.normal,
					color = issue.GetColor(),
					hitType = eHitType.ISSUE,
					issueObj = issue
				};
				hits.Add(issueHit);

				if (issue.IsClash())
				{
					hit = issueHit;
					return true;
				}
			}
		}

		SceneBuilder.RaycastHitObj raycastHitObj;
		SceneBuilder.Obj collidedObj = RaycastClash(ray, true, out raycastHitObj);

		if (collidedObj != null)
		{
			hits.Add(new HitData
			{
				distance = raycastHitObj.distance,
				fallThrough = true,
				normal = raycastHitObj.backface ? -raycastHitObj.normal : raycastHitObj.normal,
				color = Color.blue,
				hitType = eHitType.CLASH_OBJECT,
				clashObj = collidedObj
			});
		}

		bool fallThroughHit = hits.Exists((HitData h) => h.fallThrough);
		if (!fallThroughHit)
		{
            if (SceneBuilder.Instance != null && SceneBuilder.Instance.IsOpened)
			{
				SceneBuilder.RaycastHitObj result;
			    // Scene objects are cast with the marker and section cut layers excluded, so those
			    // layers cannot return a scene object.
			    int mask = ~(1 << layerMarkersS | 1 << layerSectionS);
				if (SceneBuilder.Instance.Raycast(ray, out result, maxDistance, mask))
				{
					hits.Add(new HitData
					{
						distance = result.distance,
						fallThrough = false,
						normal = result.backface ? -result.normal : result.normal,
						color = Color.blue,
						hitType = eHitType.SCENE_OBJ,
						sceneObj = result.obj
					});
				}
			}
		}

		if (hits.Count > 0)
		{
			hits.Sort();
			hit = hits[0];
		}

		return hit != null;
	}

	/// <summary>
	/// Finds where an issue may be placed. Unlike GetHit it ignores issue markers and passes false
	/// to the clash cast. When no clash object is hit, it also considers scene objects and sheet
	/// tiles, and the nearest of these wins.
	/// </summary>
	public static bool GetHitForIssuePosition(Ray ray, out HitData hit)
	{
		hit = null;
		List<HitData> hits = new List<HitData>();

		float maxDistance = UnityHelpers.Camera3d.farClipPlane;

		SceneBuilder.RaycastHitObj raycastHitObj;
		SceneBuilder.Obj collidedObj = RaycastClash(ray, false, out raycastHitObj);

		if (collidedObj != null)
		{
			hits.Add(new HitData
			{
				distance = raycastHitObj.distance,
				fallThrough = true,
				normal = raycastHitObj.backface ? -raycastHitObj.normal : raycastHitObj.normal,
				color = Color.blue,
				hitType = eHitType.CLASH_OBJECT,
				clashObj = collidedObj
			});
		}

		bool fallThroughHit = hits.Exists((HitData h) => h.fallThrough);
		if (!fallThroughHit)
		{
			SceneBuilder sceneBuilder = SceneBuilder.Instance;

            int mask = ~(1 << layerMarkersS | 1 << layerSectionS);

			if (sceneBuilder != null && sceneBuilder.IsOpened && sceneBuilder.Raycast(ray, out raycastHitObj, maxDistance, mask))
			{
				hits.Add(new HitData
				{
					distance = raycastHitObj.distance,
					fallThrough = false,
					normal = raycastHitObj.backface ? -raycastHitObj.normal : raycastHitObj.normal,
					color = Color.blue,
					hitType = eHitType.SCENE_OBJ,
					sceneObj = raycastHitObj.obj
				});
			}

			// Allowing issues to be placed on sheet tiles:

			RaycastHit sheetTileHit;
			if (Physics.Raycast(ray, out sheetTileHit, maxDistance, Singleton<SceneSheet>.Instance.layerSheetTiles))
			{
				// A sheet tile hit carries only a distance and a normal, with no object reference.
				hits.Add(new HitData
				{
					distance = sheetTileHit.distance,
					fallThrough = false,
					normal = sheetTileHit.normal,
					color = Color.blue,
					hitType = eHitType.SHEET_TILE,
				});
			}
		}

		if (hits.Count > 0)
		{
			hits.Sort();
			hit = hits[0];
		}

		return hit != null;
	}
}
