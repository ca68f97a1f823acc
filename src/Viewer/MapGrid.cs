/*
 * Draws the applied building grid lines over the viewer and keeps their name labels on screen.
 * MapGrid owns two SceneGrid instances, a green lower one and a red upper one. Each is parented to
 * its own container object, and that container's Y position sets the drawing height. In 2D mode
 * only the lower grid is shown, at the map clipping level; in 3D mode LateUpdate moves both grids
 * each frame to the level elevations around the camera. SceneGrid builds one dashed and one solid
 * line object per grid, and on every Redraw it projects each line's ends to the screen, clips them
 * to a margin rectangle and places two pooled labels per line. Rebuilds requested through
 * FireUpdateRequest are deferred to the next LateUpdate.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using aux;
using vim;
using System;

public class MapGrid : MonoBehaviour
{
    public static MapGrid Instance { get { return aux.Singleton<MapGrid>.Instance; } }
  private Transform gridContainerDown;
  private Transform gridContainerUp;

  [SerializeField]
  private Canvas canvas;

  [SerializeField]
  private Text labelPrefab;

  SceneGrid downGrid;
  SceneGrid upGrid;

  [SerializeField]
  private bool create3d = false;

  private bool currentMode3d => !currentMode2d;
  private bool currentMode2d = true;
  /// <summary>
  /// Scene levels read in UpdateModel. They stay null until the first requested update, and while
  /// null both level searches return null.
  /// </summary>
  IList<LevelDef> levels;

  /// <summary>
  /// Returns the first level that matches the predicate, scanning from the start of the list, or
  /// null when none matches.
  /// </summary>
  private LevelDef FindFirstLevel(Func<LevelDef, bool> prediacte)
  {
    if (levels == null) return null;
    foreach (var level in levels)
      if (prediacte(level))
        return level;
    return null;
  }

  /// <summary>
  /// Same as FindFirstLevel, but scans from the end, so it returns the last match in list order.
  /// </summary>
  private LevelDef FindLastLevel(Func<LevelDef, bool> prediacte)
  {
    if (levels == null) return null;
    for (var i = levels.Count - 1; i >= 0; i--)
    {
      var level = levels[i];
      if (prediacte(level))
        return level;
    }
    return null;
  }

  /// <summary>
  /// Containers are new root objects, and ten label instances are pooled before either grid can
  /// spawn labels. Both grids start hidden, with the canvas disabled.
  /// </summary>
  void Awake()
  {
    gridContainerDown = new GameObject("Grid container down").transform;
    gridContainerUp = new GameObject("Grid container up").transform;
    labelPrefab.CreatePool(10);

    downGrid = new SceneGrid(canvas, Color.green, labelPrefab, gridContainerDown);
    upGrid = new SceneGrid(canvas, Color.red, labelPrefab, gridContainerUp);
    ToggleVisible(false);
  }

  /// <summary>
  /// Dirty flag: several FireUpdateRequest calls within one frame lead to a single rebuild in the
  /// next LateUpdate.
  /// </summary>
  bool doesNeedUpdate;
  public void FireUpdateRequest()
  {
    doesNeedUpdate = true;
  }

  /// <summary>
  /// Only reached from LateUpdate after its canvas check, so while the grid is hidden the flag
  /// stays set and the rebuild waits until the grid is shown. The rebuild keeps the current mode
  /// and places the lower grid 0.1 above the map clipping level; the upper grid height falls back
  /// to 0.
  /// </summary>
  void UpdateModel()
  {
    if (!doesNeedUpdate) return;
    doesNeedUpdate = false;

    levels = Scene.vimRoot.DBScenesManager.OrderedAppliedLevels;

    if (!canvas.enabled) return;
    Create(currentMode2d, downHeight: SceneBuilder.Instance.MapClippingLevel + 0.1f);
  }

  private void ToggleVisible(bool visible)
  {
    gridContainerDown.gameObject.SetActive(visible);
    gridContainerUp.gameObject.SetActive(visible);
    canvas.enabled = visible;
  }

  /// <summary>
  /// Does nothing, not even a mode change, when SceneBuilder.Instance is missing. Show on each grid
  /// clears and rebuilds its line objects from the current scene grids, so calling Create again
  /// replaces the lines rather than stacking them.
  /// </summary>
  public void Create(bool mode2d = true, float downHeight = 0f, float upHeight = 0f)
  {
    if (SceneBuilder.Instance == null)
      return;
    currentMode2d = mode2d;

    // 2D uses the lower grid alone, and the upper grid is cleared so no red lines remain from an
    // earlier 3D view.
    if (currentMode2d)
    {
      downGrid.Show(currentMode2d);
      downGrid.SetHeight(downHeight);
      upGrid.Clear();
    }
    else
    {
      downGrid.Show(currentMode2d);
      upGrid.Show(currentMode2d);
      downGrid.SetHeight(downHeight);
      upGrid.SetHeight(upHeight);
    }

    ToggleVisible(true);
    DisableScreenshot.Call();
  }

  /// <summary>
  /// Destroys both grids' lines, returns their labels to the pool and hides the canvas; Create must
  /// be called again to show them.
  /// </summary>
  public void Clear()
  {
    upGrid.Clear();
    downGrid.Clear();
    ToggleVisible(false);
  }

  /// <summary>
  /// Runs once per frame after the Update calls.
  /// </summary>
  void LateUpdate()
  {
    // Inspector toggle that builds the 3D grid once and then switches itself back off.
    if (create3d)
    {
      create3d = false;
      Create(false);
    }
    // Nothing is updated while the grid is hidden, including pending rebuild requests.
    if (!canvas.enabled) return;
    UpdateModel();

    if (currentMode3d)
    {
      LevelDef aboveLevel = null;
      LevelDef belowLevel = null;
      var curPos = aux.UnityHelpers.Camera3d.transform.position.y;
      // Example: with levels at elevations 0, 4 and 8 in that order and the camera at y 5,
      // aboveLevel is the level at 8 and belowLevel the level at 4. A level exactly at the camera
      // height matches neither search.
      aboveLevel = FindFirstLevel(l => l.elevation > curPos);
      belowLevel = FindLastLevel(l => l.elevation < curPos);

      // If only one side has a level, UpdateGridByLevel clears the grid for the other side.
      if (aboveLevel != null || belowLevel != null)
      {
        UpdateGridByLevel(upGrid, aboveLevel);
        UpdateGridByLevel(downGrid, belowLevel);
      }
      else
      {
        // With no level above or below, for example when no levels are loaded, the lower grid
        // follows the camera at the configured eye height below it. For example, a camera at y 12
        // with a CameraHeight of 1.7 puts the grid at 10.3.
        upGrid.Clear();
        if (!downGrid.IsVisible()) downGrid.Show(currentMode2d);
        downGrid.SetHeight(curPos - SettingsService.Instance.CurrentSettings.CameraHeight);
      }
    }

    // Labels are repositioned every frame because they depend on the camera projection, even when
    // grid heights do not change.
    downGrid.Redraw();
    upGrid.Redraw();
  }


  /// <summary>
  /// Show runs only when the grid has no lines, so lines are not rebuilt every frame, and changing
  /// the level only moves the container. A null level clears the grid.
  /// </summary>
  private void UpdateGridByLevel(SceneGrid grid, LevelDef levelData)
  {
    if (levelData != null)
    {
      if (!grid.IsVisible()) grid.Show(currentMode2d);
      grid.SetHeight(levelData.elevation);

    }
    else
    {
      grid.Clear();
    }
  }

  /// <summary>
  /// Moves the containers directly without rebuilding the lines; upHeight defaults to 0.
  /// </summary>
  public void SetHeight(float downHeight, float upHeight = 0f)
  {
    downGrid.SetHeight(downHeight);
    upGrid.SetHeight(upHeight);
  }
}

/// <summary>
/// One set of grid lines in a single colour, with their screen labels. The lines are built in Show
/// from the scene's applied grids at local height 0 under gridContainer, so SetHeight only has to
/// move the container.
/// </summary>
public class SceneGrid
{
  List<GridDef> gridData;
  Rect areaRectBorders;
  /// <summary>
  /// Margins between the label area rectangle and the screen edges, in the same units as
  /// ui3ScreenWidth and ui3ScreenHeight.
  /// </summary>
  private const float xOffset = 10f;
  private const float yOffset = 15f;
  Color color;
  Text labelPrefab;
  Transform gridContainer;
  /// <summary>
  /// In 2D, an orthographic size above this value hides all labels.
  /// </summary>
  float MinZoom = 180;
  /// <summary>
  /// Two slots per grid: index 2*i holds the label at the line's first screen end and 2*i+1 the
  /// label at its second end. A slot is null while no label is spawned.
  /// </summary>
  List<Text> labels = new List<Text>();
  /// <summary>
  /// One entry per grid in gridData order, so lines[i] belongs to gridData[i].
  /// </summary>
  List<GridLine> lines = new List<GridLine>();
  /// <summary>
  /// Scratch list that PositionLabels clears and refills for each grid.
  /// </summary>
  List<Vector2> intersections = new List<Vector2>();
  Camera MainCamera;
  Canvas canvas;
  private bool currentMode3d => !currentMode2d;
  private bool currentMode2d = true;

  public SceneGrid(Canvas canvas, Color color, Text labelPrefab, Transform gridContainer)
  {
    this.canvas = canvas;
    this.color = color;
    this.labelPrefab = labelPrefab;
    this.gridContainer = gridContainer;
    // The camera is read once here and used for all later projections.
    MainCamera = UnityHelpers.Camera3d;
  }

  /// <summary>
  /// Clears first, so repeated calls replace the previous lines. The mode is stored even when there
  /// is no scene or no grid data; in that case the grid stays empty, and IsVisible reports it as
  /// hidden.
  /// </summary>
  public void Show(bool currentMode2d)
  {
    Clear();
    this.currentMode2d = currentMode2d;
    if (Scene.vimRoot == null)
      return;
    gridData = Scene.vimRoot.DBScenesManager.AppliedGrids;

    if (gridData == null)
      return;

    for (int i = 0; i < gridData.Count; ++i)
    {
      var grid = gridData[i];

      // Two null placeholders keep labels.Count at twice gridData.Count, so label indices line up
      // with grid indices.
      labels.Add(null);
      labels.Add(null);

      // Only X and Z of the grid's start and direction are used; the height comes from the
      // container.
      var gridLine = CreateLine(new Vector2(grid.start.x, grid.start.z), new Vector2(grid.dir.x, grid.dir.z), grid.length);
      gridLine.SetParent(gridContainer);

      lines.Add(gridLine);
    }
  }

  public void SetHeight(float h)
  {
    gridContainer.position = new Vector3(gridContainer.position.x, h, gridContainer.position.z);
  }

  /// <summary>
  /// A grid counts as visible only when lines exist, so an empty grid list counts as not visible.
  /// </summary>
  public bool IsVisible()
  {
    return lines.Count > 0;
  }

  /// <summary>
  /// Destroys both line objects, returns the labels to the pool and resets gridData, so
  /// PositionLabels does nothing until the next Show.
  /// </summary>
  public void Clear()
  {
    foreach (var line in lines)
    {
      UnityEngine.Object.Destroy(line.dashedLine.gameObject);
      UnityEngine.Object.Destroy(line.solidLine.gameObject);
    }
    lines.Clear();

    foreach (var text in labels)
      if (text != null)
        text.gameObject.Recycle(true);
    labels.Clear();

    gridData = null;
  }

  public void Redraw()
  {
    if (IsVisible())
      PositionLabels();
  }

  /// <summary>
  /// Only the dashed material is kept, because DrawLineStuff updates its direction parameters on
  /// every redraw.
  /// </summary>
  private class GridLine
  {
    public GameObject dashedLine;
    public GameObject solidLine;
    public Material dashedMaterial;

    /// <summary>
    /// Local position is zeroed so each line sits exactly at the container's height.
    /// </summary>
    public void SetParent(Transform prnt)
    {
      dashedLine.transform.parent = prnt;
      dashedLine.transform.localPosition = Vector3.zero;
      solidLine.transform.parent = prnt;
      solidLine.transform.localPosition = Vector3.zero;
    }
  }

  /// <summary>
  /// Builds a two-vertex mesh drawn with Lines topology in the XZ plane. Example: pos (0,0), dir
  /// (3,4) and length 10 give p2 = (6,8) and the vertices (0,0,0) and (6,0,8). The solid line is a
  /// clone of the dashed object, with its material swapped for a solid one in the same colour.
  /// </summary>
  private GridLine CreateLine(Vector2 pos, Vector2 dir, float length)
  {
    var dashedLine = new GameObject("gridLine");
    var dashedMesh = dashedLine.AddComponent<MeshRenderer>();
    dashedMesh.material = new Material(Shader.Find("Custom/DashedLine"));
    dashedMesh.material.color = color;

    var filter = dashedLine.AddComponent<MeshFilter>();
    var mesh = new Mesh();
    filter.mesh = mesh;

    var p1 = pos;
    var p2 = pos + (dir.normalized * length);
    mesh.vertices = (new[] { new Vector3(p1.x, 0, p1.y), new Vector3(p2.x, 0, p2.y) });
    mesh.SetIndices(new[] { 0, 1 }, MeshTopology.Lines, 0);
    mesh.RecalculateBounds();

    GameObject solidLine = UnityEngine.Object.Instantiate(dashedLine);
    var solidMesh = solidLine.GetComponent<MeshRenderer>();
    solidMesh.material = new Material(Shader.Find("Custom/SolidColor"));
    solidMesh.material.color = color;

    return new GridLine
    {
      dashedLine = dashedLine,
      dashedMaterial = dashedMesh.material,
      solidLine = solidLine,
    };
  }

  /// <summary>
  /// Projects each grid line onto the screen and clips it to the label area. It places a label at
  /// each visible end or border crossing, and returns the labels of lines that are not visible to
  /// the pool.
  /// </summary>
  public void PositionLabels()
  {
    if (gridData == null) return;

    // In 2D the right margin grows by 256, and in 3D the top margin grows by the bottom toolbar
    // height. Example in 2D on a 1920 by 1080 UI screen: left 10, right 266, top 15 and bottom
    // 60+15+33 = 108, so the rectangle is 1644 wide and 957 high.
    var extraOffset = currentMode2d ? 256 : 0;

    var offsetTop = yOffset;
    if (currentMode3d)
      offsetTop += MainBottomToolbarExpanderer.Instance.BottomToolbarHeight;

    var offsetLeft = xOffset;
    var offsetRight = xOffset + extraOffset;
    var offsetBottom = 60 + yOffset + 33;

    var w = UnityHelpers.ui3ScreenWidth - offsetRight - offsetLeft;
    var h = UnityHelpers.ui3ScreenHeight - offsetBottom - offsetTop;
    areaRectBorders = new Rect(offsetLeft, offsetTop, w, h);

    bool needUpdateTextView = false;

    // We want to disable the grid labels when they are to close to each other or even overlap, which may be confusing when the camera is close to the first person level
    // So we started by disabling the labels from the start when the camera is too close to the first person layer
    if (currentMode2d && MainCamera.orthographicSize > MinZoom)
    {
      // Hides every label when zoomed out past MinZoom; the lines themselves stay visible.
      for (int i = 0; i < labels.Count; ++i)
        needUpdateTextView |= RecycleLabel(i);
      return;
    }

    // Passed to DrawLineStuff as the label font size.
    var maxScreenDist = 24;

    for (int i = 0; i < gridData.Count; ++i)
    {
      var index0 = 2 * i;
      var index1 = 2 * i + 1;

      var grid = gridData[i];
      var pos = grid.start.toUnity2();
      var dir = grid.dir.toUnity2().normalized;

      // Both points are flattened and then raised to the container height, which matches where the
      // line mesh is drawn.
      pos.y = 0;
      dir.y = 0;

      var worldPos0 = pos + new Vector3(0, gridContainer.position.y, 0);
      var worldPos1 = (pos + dir * grid.length) + new Vector3(0, gridContainer.position.y, 0);
      var screenPos0 = MainCamera.WorldToScreenPoint(worldPos0);
      var screenPos1 = MainCamera.WorldToScreenPoint(worldPos1);

      // If both points are behind the camera, then both labels no longer have to be rendered
      if (screenPos0.z < 0 && screenPos1.z < 0)
      {
        RecycleLabel(index0);
        RecycleLabel(index1);
        continue;
      }

      Vector2 screenPos0XY, screenPos1XY;
      var max = Mathf.Max(Screen.width, Screen.height);
      // When one end is behind the camera, its projection is not a valid on-screen point. It is
      // replaced by a point twice the larger screen dimension away from the visible end, in the
      // direction away from the behind-camera projection. That point lies past the screen edge, so
      // clipping finds where the line leaves the area.
      if (screenPos0.z > 0 && screenPos1.z < 0)
      {
        screenPos0XY = screenPos0;
        screenPos1XY = screenPos0XY + ((Vector2)(screenPos0 - screenPos1)).normalized * max * 2f;
      }
      else if (screenPos1.z > 0 && screenPos0.z < 0)
      {
        screenPos1XY = screenPos1;
        screenPos0XY = screenPos1XY + ((Vector2)(screenPos1 - screenPos0)).normalized * max * 2f;
      }
      else
      {
        screenPos0XY = screenPos0;
        screenPos1XY = screenPos1;
      }

      // These converted points are the ones tested against areaRectBorders and used as the labels'
      // anchored positions.
      var dir0 = aux.UnityHelpers.AdoptCameraToUI(screenPos0XY);
      var dir1 = aux.UnityHelpers.AdoptCameraToUI(screenPos1XY);

      var sceenIsIn0 = areaRectBorders.Contains(dir0);
      var sceenIsIn1 = areaRectBorders.Contains(dir1);
      var hasLabels = sceenIsIn0 || sceenIsIn1;

      // When the whole segment is inside the area, labels go at both real ends and neither is
      // treated as a border crossing.
      if (sceenIsIn0 && sceenIsIn1)
      {
        DrawLineStuff(dir0, dir1, false, false, i, maxScreenDist);
      }
      else // If not both points to draw the grids are in the visible areaRectBorders, we check for possible intersections
      {
        intersections.Clear();
        Vector2 inter;

        // Check for intersections on the left segment of the areaRectBorders
        if (Intersection(new Vector2(areaRectBorders.xMin, areaRectBorders.yMin), new Vector2(areaRectBorders.xMin, areaRectBorders.yMax), dir0, dir1, out inter))
          intersections.Add(inter);

        // Check for intersections on the bottom segment of the areaRectBorders
        if (Intersection(new Vector2(areaRectBorders.xMin, areaRectBorders.yMin), new Vector2(areaRectBorders.xMax, areaRectBorders.yMin), dir0, dir1, out inter))
          intersections.Add(inter);

        // Check for intersections on the right segment of the areaRectBorders
        if (Intersection(new Vector2(areaRectBorders.xMax, areaRectBorders.yMin), new Vector2(areaRectBorders.xMax, areaRectBorders.yMax), dir0, dir1, out inter))
          intersections.Add(inter);

        // Check for intersections on the top segment of the areaRectBorders
        if (Intersection(new Vector2(areaRectBorders.xMin, areaRectBorders.yMax), new Vector2(areaRectBorders.xMax, areaRectBorders.yMax), dir0, dir1, out inter))
          intersections.Add(inter);

        // Two cases are handled. One end inside with a single crossing puts one label at that end
        // and one at the crossing. Both ends outside with two crossings puts labels at both
        // crossings. A segment outside the area that never crosses the border gets no labels.
        if (intersections.Count != 0)
        {
          if (intersections.Count == 1 && (sceenIsIn0 || sceenIsIn1)) // If one of the gizmo lines edges are in the visible area
          {
            if (!sceenIsIn0)//First edge not in screen area, but then it's the second edge on the intersection, since only one edge is in the visible area rect bounds
            {
              hasLabels = true;
              DrawLineStuff(intersections[0], dir1, true, false, i, maxScreenDist);
            }
            else if (!sceenIsIn1)//Second edge not in screen area, but then it's the first edge on the intersection, since only one edge is in the visible area rect bounds
            {
              hasLabels = true;
              DrawLineStuff(dir0, intersections[0], false, true, i, maxScreenDist);
            }
          }
          else if (intersections.Count == 2 && !sceenIsIn0 && !sceenIsIn1)
          {
            hasLabels = true;
            DrawLineStuff(intersections[0], intersections[1], true, true, i, maxScreenDist);
          }
        }
      }

      // Labels of a grid line with no visible end and no crossing go back to the pool.
      if (!hasLabels)
      {
        needUpdateTextView |= RecycleLabel(index0);
        needUpdateTextView |= RecycleLabel(index1);
      }
    }
  }

  /// <summary>
  /// The normalized direction from pos2 to pos1 is sent to the dashed shader as _dirX and _dirY.
  /// The label at pos1 gets that direction and the label at pos2 gets its opposite, so each label's
  /// direction points outward from its own end.
  /// </summary>
  private void DrawLineStuff(Vector2 pos1, Vector2 pos2, bool atEdge1, bool atEdge2, int i, int fontSize)
  {
    var dirNorm = (pos1 - pos2).normalized;
    lines[i].dashedMaterial.SetFloat("_dirX", dirNorm.x);
    lines[i].dashedMaterial.SetFloat("_dirY", dirNorm.y);
    DrawLabel2D(pos1, dirNorm, atEdge1, fontSize, 2 * i);
    DrawLabel2D(pos2, -dirNorm, atEdge2, fontSize, 2 * i + 1);
  }

  /// <summary>
  /// Returns true only if a label was actually returned to the pool.
  /// </summary>
  private bool RecycleLabel(int i)
  {
    if (labels[i] != null)
    {
      labels[i].Recycle(true);
      labels[i] = null;
      return true;
    }
    return false;
  }

  /// <summary>
  /// Label text is set only when the label is spawned. Index i maps to grid i/2 rounded down, so
  /// for example label 5 belongs to grid 2. Returns true only when a label is spawned.
  /// </summary>
  private bool SpawnLabelIfNull(int i)
  {
    if (labels[i] == null)
    {
      var label = labelPrefab.Spawn(canvas.transform);
      label.text = gridData[Mathf.FloorToInt(i / 2f)].name;
      label.color = color;
      labels[i] = label;
      return true;
    }
    return false;
  }

  /// <summary>
  /// Spawns the label if needed, then sets its alignment, anchored position and font size.
  /// </summary>
  private bool DrawLabel2D(Vector2 screenPos, Vector2 dirNorm, bool atEdge, int fontSize, int indx)
  {
    var needUpdateView = false;
    needUpdateView |= SpawnLabelIfNull(indx);

    var label2D = labels[indx];

    // 'TextAnchor' alone can't give the desired look, so the alignment is picked from the direction of the grid line:
    // the dot product with Vector2.one tells whether the line points towards positive X and Y or away from them
    var dotProd = Vector2.Dot(Vector2.one, dirNorm);

    // Example: dirNorm (0.6, 0.8) gives a dot product of 1.4, so a label at a real end is
    // LowerLeft and a label at a border crossing is LowerRight. A direction with x + y at or below
    // 0 flips both.
    if (!atEdge)
    {
      if (dotProd > 0)
        label2D.alignment = TextAnchor.LowerLeft;
      else
        label2D.alignment = TextAnchor.LowerRight;
    }
    else
    {
      if (dotProd > 0)
        label2D.alignment = TextAnchor.LowerRight;
      else
        label2D.alignment = TextAnchor.LowerLeft;
    }

    label2D.rectTransform.anchoredPosition = screenPos;
    label2D.fontSize = Mathf.CeilToInt(fontSize);

    return needUpdateView;
  }

  /// <summary>
  /// Intersects the two infinite lines with the determinant formula. It accepts the point only if
  /// it lies within the bounding box of both segments, widened by 0.0001. Parallel or coincident
  /// segments, where the denominator is 0, return false. The out value is set even when the result
  /// is false. Example: border (0,0)-(0,10) and segment (-5,5)-(5,5) give a denominator of -100 and
  /// the point (0,5), which lies inside both, so the result is true.
  /// </summary>
  private bool Intersection(Vector2 a1, Vector2 a2, Vector2 b1, Vector2 b2, out Vector2 intersection)
  {
    intersection = Vector2.zero;

    double denom = (a1.x - a2.x) * (b1.y - b2.y) - (a1.y - a2.y) * (b1.x - b2.x);
    if (denom == 0)
      return false;

    double x = a1.x * a2.y - a1.y * a2.x;
    double y = b1.x * b2.y - b1.y * b2.x;

    var inter1 = ((b1.x - b2.x) * x - (a1.x - a2.x) * y) / denom;
    var inter2 = ((b1.y - b2.y) * x - (a1.y - a2.y) * y) / denom;
    var eps = 0.0001f;

    intersection = new Vector2((float)inter1, (float)inter2);

    return inter1 >= Mathd.Min(a1.x, a2.x) - eps && inter1 <= Mathd.Max(a1.x, a2.x) + eps &&
      inter1 >= Mathd.Min(b1.x, b2.x) - eps && inter1 <= Mathd.Max(b1.x, b2.x) + eps &&
      inter2 >= Mathd.Min(a1.y, a2.y) - eps && inter2 <= Mathd.Max(a1.y, a2.y) + eps &&
      inter2 >= Mathd.Min(b1.y, b2.y) - eps && inter2 <= Mathd.Max(b1.y, b2.y) + eps;
  }
}
