using System;
using UnityEngine;

/// <summary>
/// The navigation features of the loaded scene: fly or walk mode, and whether the scene has collision
/// objects (read when a scene has loaded). Collisions stop the camera only in walk mode.
/// </summary>
public sealed class FeaturesHlp : MonoBehaviour
{
    bool flyMode = true;
    bool areCollisionsPresent;

    public event Action<bool> FlyModeChanged;
    public event Action<bool> AreCollisionsPresentChanged;

    public static FeaturesHlp Instance { get { return aux.Singleton<FeaturesHlp>.Instance; } }

    public bool FlyMode
    {
        get { return flyMode; }
        set
        {
            if (flyMode == value)
                return;
            flyMode = value;
            if (FlyModeChanged != null)
                FlyModeChanged(value);
        }
    }

    public bool AreCollisionsPresent
    {
        get { return areCollisionsPresent; }
        private set
        {
            if (areCollisionsPresent == value)
                return;
            areCollisionsPresent = value;
            if (AreCollisionsPresentChanged != null)
                AreCollisionsPresentChanged(value);
        }
    }

    public bool CollisionsExistAndEnabled { get { return AreCollisionsPresent && !FlyMode; } }

    void Awake()
    {
        SceneLoader.Instance.SceneLoaded += () => AreCollisionsPresent = SceneBuilder.Instance != null && SceneBuilder.Instance.IsExistCollisions;
    }
}
