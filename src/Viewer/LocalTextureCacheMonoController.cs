/*
 * Records its Awake thread as the texture cache's main thread, then each frame updates the cache
 * and checks textures.
 */
using System.Threading;
using UnityEngine;
using aux;

public class LocalTextureCacheMonoController : MonoBehaviour {

  [SerializeField]
  private bool logTextures = false;

  private void Awake() {
    LocalTextureCache.SetMainThread(Thread.CurrentThread);
  }

  private void Update() {
    LocalTextureCache.Update();
    TextureHelper.CheckForChanges();

    if (logTextures) {
      // Cleared first, so ticking the box logs once.
      logTextures = false;
      TextureHelper.LogAll();
    }

  }
}
