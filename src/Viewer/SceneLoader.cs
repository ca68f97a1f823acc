/*
 * Tracks whether a scene is loaded through one shared instance and turns state changes into
 * events: moving to Loaded raises SceneLoaded, and moving to NotLoaded raises SceneClosed.
 * CloseLoadedScene destroys the current root object, sets the state back to NotLoaded and restores
 * the skybox captured at construction.
 */
using System;
using aux;
using UnityEngine;
using vim;
using VIB_Settings;

public sealed class SceneLoader
{
	public static SceneLoader Instance { get { return LSingleton<SceneLoader>.Instance; } }
	public static StateEnum State { get { return Instance.SceneState; } }
	public static bool IsLoaded { get { return State == StateEnum.Loaded; } }

    Material defaultSkybox = null;

    public SceneLoader()
    {
        // The skybox active when the instance is created is kept here, so that CloseLoadedScene
        // can put it back.
        this.defaultSkybox = RenderSettings.skybox;
    }

	public void CloseLoadedScene()
	{
		if (Scene.vimRoot != null)
		{
			Scene.vimRoot.ResetEvents();
			UnityEngine.Object.Destroy(Scene.vimRoot.gameObject);
			Scene.vimRoot = null;
			SceneState = StateEnum.NotLoaded;
		}

		scene.HierarchyLoader.Instance.Reset();
		
		RenderSettings.skybox = this.defaultSkybox;
	}

	public event Action SceneLoaded;
	public event Action SceneClosed;

	private void FireOnWasLoaded()
	{
		if (SceneLoaded != null)
			SceneLoaded();
	}
	private void FireOnWasClosed()
	{
		if (SceneClosed != null)
			SceneClosed();
	}
	
	public enum StateEnum
	{
		NotLoaded = 0,
		Loading,
		Loaded
	}

	StateEnum _sceneState;

	public StateEnum SceneState
	{
		set
		{
			// Setting the same state again returns here, so the events fire only on a real change;
			// Loading raises no event.
			if (_sceneState == value)
				return;
			
			Debug.LogFormat("scene state will changed: {0} => {1}", _sceneState, value);
			
			_sceneState = value;

			switch (_sceneState) {
			case StateEnum.Loaded:
				FireOnWasLoaded();
				break;
			case StateEnum.NotLoaded:
				FireOnWasClosed();
				break;
			};
		}
		get
		{
			return _sceneState;
		}
	}
}
