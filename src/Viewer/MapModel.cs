/*
 * Holds the map view's toggles and selected level, and mirrors the scene's database state into a
 * DBMediator. The three toggles are loaded from PlayerPrefs at construction and written back
 * whenever they change, and each change raises OnWasChanged. CurrentLevel is a placeholder level
 * with id -2 named "Current", whose offsets are copied from the nearest real level that has
 * offsets. It becomes the selected level at construction and again whenever the ordered level list
 * changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class MapModel
{
  public readonly DBMediator DBModel;

  public event Action OnWasChanged;

  public EventedProperty<bool> IsGridEnabled = new EventedProperty<bool>(true);
  public EventedProperty<bool> AreRoomsEnabled = new EventedProperty<bool>(true);
  public EventedProperty<bool> IsEyeOffsetEnabled = new EventedProperty<bool>(true);
  public EventedProperty<vim.LevelDef> SelectedLevel = new EventedProperty<vim.LevelDef>(null);
  public readonly vim.LevelDef CurrentLevel = new vim.LevelDef { id = -2, name = "Current" };
  public EventedProperty<IList<SceneBuilder2.ObjectColliderMem>> Rooms = new EventedProperty<IList<SceneBuilder2.ObjectColliderMem>>();

  private const string gridEnabledSaveString = "MinimapGridEnabled";
  private const string roomsEnabledSaveString = "MinimapRoomsEnabled";
  private const string IsEyeOffsetEnabledKey = "Map.IsEyeOffsetEnabled";

  public MapModel()
  {
    DBModel = new DBMediator();

    SelectedLevel.Value = CurrentLevel;
    // Any new level list resets the selection to CurrentLevel, so a level selected from an earlier
    // list is not kept.
    DBModel.OrderedAppliedLevels.OnChanged += levels => SelectedLevel.Value = CurrentLevel;
    // A missing key reads as 1, so each toggle defaults to enabled. The values are loaded before
    // the OnChanged handlers are attached, so loading them does not write back to PlayerPrefs or
    // raise OnWasChanged.
    AreRoomsEnabled.Value = PlayerPrefs.GetInt(roomsEnabledSaveString, 1) == 1;
    IsGridEnabled.Value = PlayerPrefs.GetInt(gridEnabledSaveString, 1) == 1;
    IsEyeOffsetEnabled.Value = PlayerPrefs.GetInt(IsEyeOffsetEnabledKey, 1) == 1;

    IsGridEnabled.OnChanged += value =>
    {
      PlayerPrefs.SetInt(gridEnabledSaveString, value ? 1 : 0);
      FireOnWasChanged();
    };
    AreRoomsEnabled.OnChanged += value =>
    {
      PlayerPrefs.SetInt(roomsEnabledSaveString, value ? 1 : 0);
      FireOnWasChanged();
    };
    IsEyeOffsetEnabled.OnChanged += value =>
    {
      PlayerPrefs.SetInt(IsEyeOffsetEnabledKey, value ? 1 : 0);
      FireOnWasChanged();
    };

    Subscribe();
    UpdateModel();
  }

  private void FireOnWasChanged()
  {
    if (OnWasChanged != null)
      OnWasChanged();
  }

  /// <summary>
  /// Attaches only when a scene root exists at construction; without one, the mirrored data stays
  /// as the first UpdateModel set it.
  /// </summary>
  private void Subscribe()
  {
    if (Scene.vimRoot == null) return;
    Scene.vimRoot.DBScenesManager.OnWasChanged += UpdateModel;
  }

  private void UpdateModel()
  {
    DBModel.Scenes = Scene.vimRoot != null ? Scene.vimRoot.DBScenesManager.Scenes : null;
    // With no scene root, the scene id becomes ulong.MaxValue and the other mirrored values become
    // null.
    DBModel.AppliedGridAndLayersSceneId.Value = Scene.vimRoot != null ? (ulong)Scene.vimRoot.DBScenesManager.AppliedGridAndLayersSceneId : ulong.MaxValue;
    DBModel.OrderedAppliedLevels.Value = Scene.vimRoot != null ? Scene.vimRoot.DBScenesManager.OrderedAppliedLevels : null;
    DBModel.AppliedGrids.Value = Scene.vimRoot != null ? Scene.vimRoot.DBScenesManager.AppliedGrids : null;
    DBModel.Rooms.Value = Scene.vimRoot != null ? Scene.vimRoot.DBScenesManager.Rooms : null;
    // Runs after OrderedAppliedLevels is refreshed, because the offsets are looked up in that
    // list.
    UpdateCurrentLevelData();
  }

  private void UpdateCurrentLevelData()
  {
    var closestLevel = FindClosestLevel(DBModel.OrderedAppliedLevels.Value, CurrentLevel.elevation);

    // When no usable level is found, both offsets are set to 0.
    CurrentLevel.offsetToBase = closestLevel != null ? closestLevel.offsetToBase : 0.0f;
    CurrentLevel.offsetToSurvey = closestLevel != null ? closestLevel.offsetToSurvey : 0.0f;
  }

  /// <summary>
  /// Returns the level whose elevation is nearest to height, ignoring levels whose two offsets are
  /// both about zero. The strict comparison keeps the first of several equally distant levels.
  /// Example: for levels at 0 (no offsets), 3 and 6 (with offsets) and a height of 0, level 0 is
  /// skipped and level 3, at distance 3, is returned. Null or empty input, or no level with
  /// offsets, gives null.
  /// </summary>
  private static vim.LevelDef FindClosestLevel(IEnumerable<vim.LevelDef> levels, float height)
  {
    if (levels == null) return null;

    float minValue = float.MaxValue;
    vim.LevelDef closestLevel = null;

    foreach (var level in levels)
    {
      // Skip levels without offset. We don't want to allow cases where the user inspects 3D and gets to a level that doesn't have offsets.
      if (Mathf.Approximately(level.offsetToBase, 0.0f) && Mathf.Approximately(level.offsetToSurvey, 0.0f))
        continue;

      var candidat = level.elevation;
      var distance = Mathf.Abs(height - candidat);

      if (distance < minValue)
      {
        minValue = distance;
        closestLevel = level;
      }
    }

    return closestLevel;
  }
}
