/*
 * Holds a Texture2D and releases it to TextureCache once, on Dispose or finalization. Clearing the
 * field afterwards makes any second call do nothing.
 */
using UnityEngine;
using System;

namespace aux
{
	public class CacheTextre : ITextureObject, IDisposable
	{
		public Texture2D texture{get; private set;}

		public CacheTextre(Texture2D texture)
		{
			this.texture = texture;
			if(texture == null)
			{
				Debug.LogError("not supported");
			}
		}

		public void Dispose()
		{
			this.Unuse();
		}

		~CacheTextre()
		{
			this.Unuse();
		}

		private void Unuse()
		{
			if(this.texture != null)
			{
				TextureCache.UnUse(this.texture);
				this.texture = null;
			}
		}
	}
}
