/*
 * Reference-counted texture caching for UI images. TextureCache keys entries by string id, appends
 * each entry's encoded bytes to one shared temp file or, failing that, to an in-memory
 * ChunkedMemoryStream, and decodes a Texture2D only on first use, dropping it when the use count
 * returns to zero. Web loads finish later, so callbacks queue on the entry until the bytes arrive
 * or the load fails. LocalTextureCache counts uses per Texture2D and destroys the texture on its
 * last release, deferring releases from other threads to Update. CacheTexture and LocalTexture
 * bind one release to Dispose or finalisation; SnapshotAndPreview encodes a texture and a preview.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using MindTouch.IO;
using UnityEngine;


namespace aux
{
	public static class TextureCacheExtension
	{
		public static bool UnUse(this Texture texture)
		{
						// Returns false and does nothing when the texture is not in TextureCache's
						// texture map.
						return TextureCache.UnUse(texture);
		}
	}

	public static class LocalTextureCache
	{
		/// <summary>
		/// Count of outstanding uses per texture; an entry exists only while its count is positive.
		/// </summary>
		private static Dictionary<Texture2D, int> texture2Usage = new Dictionary<Texture2D, int>();
		private static Thread mainThread;
		public static void SetMainThread(Thread mainThread)
		{
			LocalTextureCache.mainThread = mainThread;
		}
		public static void Use(Texture2D texture)
		{
						int uses;
						// The first use stores 1 and each later use adds one, so two calls leave
						// 2.
						if (texture2Usage.TryGetValue(texture, out uses))
								texture2Usage[texture] = uses + 1;
						else
								texture2Usage[texture] = 1;
				}

		
		public static void LogErrorIfNotUsed(Texture2D texture)
		{
						if(!texture2Usage.ContainsKey(texture))
								Debug.LogError("texture is not used");
				}

		/// <summary>
		/// Releases requested off the main thread and waiting for Update; guarded by locking the
		/// list itself.
		/// </summary>
		private static List<Texture2D> texturesToUnuseInMainThread = new List<Texture2D>();
		public static void UnUse(Texture2D texture)
		{
						// Calls from any other thread, and every call made before SetMainThread,
						// only queue the texture, because the dictionary is not locked and Unity
						// objects may only be destroyed on the main thread.
						if (mainThread == null || Thread.CurrentThread != mainThread)
						{
								lock (texturesToUnuseInMainThread)
								{
										texturesToUnuseInMainThread.Add(texture);
								}

								return;
						}

						int uses;
						if (texture2Usage.TryGetValue(texture, out uses))
						{
								// Example: a count of 2 becomes 1 and is stored back; a count of 1
								// becomes 0, so the entry is removed and the texture destroyed.
								uses--;
								if (uses <= 0)
								{
										texture2Usage.Remove(texture);
										TextureHelper.DestroyTexture(texture);
										return;
								}

								texture2Usage[texture] = uses;
								return;
						}

						// A release with no recorded use still destroys the texture after logging.
						Debug.LogError("can't find texture, unused called more theu used, destroying");
						TextureHelper.DestroyTexture(texture);
				}

		public static void Update()
		{
						// The unlocked count check skips the lock when the list is empty. Each
						// call handles only the most recently queued texture, so N queued releases
						// need N calls.
						if (texturesToUnuseInMainThread.Count > 0)
						{
								lock (texturesToUnuseInMainThread)
								{
										var index = texturesToUnuseInMainThread.Count - 1;
										var texture = texturesToUnuseInMainThread[index];
										texturesToUnuseInMainThread.RemoveAt(index);
										// When Update runs on the thread given to SetMainThread,
										// UnUse takes the counting path instead of queueing again.
										UnUse(texture);
								}
						}
				}
	}

	/// <summary>
	/// UI texture2D cache. Use this from main thread only
	/// </summary>
	public class TextureCache
	{
		/// <summary>
		/// Maps a decoded texture to its entry; the texture is present only between the entry's
		/// first use and the release that brings its count to zero.
		/// </summary>
		private static IDictionary<Texture, TextureCache> map = new Dictionary<Texture, TextureCache>();
		/// <summary>
		/// Maps request ids to entries. An entry stays until Remove(id), even after its texture is
		/// released, so its bytes can be decoded again.
		/// </summary>
		private static IDictionary<string, TextureCache> idMap = new Dictionary<string, TextureCache>();

		private bool downloaded {get; set;}
		private bool error {get; set;}

		/// <summary>
		/// Outstanding uses of texture; texture is non-null only while this is positive and
		/// decoding succeeded.
		/// </summary>
		private int useTextureCounter = 0;
		private Texture2D texture;
		private bool noLongerReadable;
		private FilterMode filterMode;
		/// <summary>
		/// When set, getData reads this file on every call instead of reading the shared cache
		/// stream.
		/// </summary>
		private string permanentFileName;
		/// <summary>
		/// Offset of this entry's bytes in the shared cache stream, -1 when nothing is stored;
		/// lenght holds their size.
		/// </summary>
		private long pos;
		private long lenght;
		/// <summary>
		/// Callbacks waiting for a load that finishes later; set to null when they are drained.
		/// </summary>
		private List<RequestAction> requests; 

		/// <summary>
		/// A request fills one of the three callbacks; response answers whichever ones are
		/// non-null.
		/// </summary>
		private struct RequestAction
		{
			public Action<Texture> texture;
			public Action<byte[]> data;
			public Action<Texture, byte[]> texture_data;
		}


		private static Stream _cache = null;
		private static string cacheFileName;
		private static Stream getCacheStream()
		{
			if (_cache != null)
				return _cache;

			// Tries tmptexturescache0 to tmptexturescache9 in the platform cache directory. A
			// leftover file is deleted first, and CreateNew fails if the file still exists, so the
			// loop moves on to the next number.
			if(Singleton<Platform>.Instance != null && !string.IsNullOrEmpty(Singleton<Platform>.Instance.CachePath))
			{
				var cacheDirectory = Singleton<Platform>.Instance.CachePath;
				if (cacheDirectory[cacheDirectory.Length - 1] != Path.DirectorySeparatorChar)
					cacheDirectory += Path.DirectorySeparatorChar;

				for(var num = 0; num < 10; ++ num)
				{
					cacheFileName = Path.Combine(cacheDirectory, "tmptexturescache" + num + ".tmp");
					try
					{
						if(File.Exists(cacheFileName))
							File.Delete(cacheFileName);
					}
					catch{}

					try
					{
						_cache = File.Open(cacheFileName, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read);
					}
					catch
					{
						continue;
					}

					break;
				}
			}

			// With no cache path, or with all ten names unusable, bytes are kept in memory.
			// cacheFileName stays null, which tells setData to count memory usage and tells
			// deleteCacheFile to leave the stream alone.
			if(_cache == null)
			{
				cacheFileName = null;
				_cache = new ChunkedMemoryStream();
			}

			return _cache;
		}

		static void deleteCacheFile()
		{
			if (_cache == null || string.IsNullOrEmpty(cacheFileName))
				return;

			try
			{
				_cache.Close();
				File.Delete(cacheFileName);
			}
			catch{}
			// Reset even when closing or deleting failed, so a later getCacheStream opens a fresh
			// stream.
			_cache = null;
			cacheFileName = null;
		}

		byte[] getData()
		{
			try
			{
				if (permanentFileName != null)
					return File.ReadAllBytes(permanentFileName);

				// Reads lenght bytes back from offset pos; the method returns null when nothing
				// was stored or when reading throws.
				if (pos >= 0)
				{
					var cache = getCacheStream();
					if (cache != null)
					{
						var data = new byte[lenght];
						cache.Position = pos;
						cache.Read(data, 0, (int)lenght);
						return data;
					}
				}
			}
			catch (Exception ex)
			{
				DebugConsole.LogError("{0}", ex);
			}

			return null;
		}

		Texture2D use()
		{
			// Only the first use decodes. Example: with the counter at 0 the texture is decoded
			// and the counter becomes 1; the next call returns the same texture with the counter
			// at 2.
			if (useTextureCounter == 0)
			{
				if (pos >= 0 || permanentFileName != null)
				{
					if (getCacheStream() != null)
					{
						try
						{
							var data = getData();
							if(data != null)
								texture = TextureHelper.CreateFromBytes(data, "TextureCache.cs", false, true, noLongerReadable, filterMode);
						}
						catch (Exception ex)
						{
							// A texture created before the failure is released through unUse, with
							// the count set to exactly one for that purpose.
							if (texture != null)
							{
								useTextureCounter = 1;
								unUse();
							}

							DebugConsole.LogError("{0}", ex);
						}
					}

					// The texture is registered in map and with LocalTextureCache only when
					// decoding produced one; the counter below still increments when it did not.
					if (texture != null)
					{
						map.Add(texture, this);
						LocalTextureCache.Use(texture);
					}
				}
			}

			++useTextureCounter;
			return texture;
		}

		bool remove()
		{
			if (useTextureCounter > 0)
			{
				// Forces the count to one, so this single unUse releases the texture however many
				// holders it had.
				useTextureCounter = 1;
				return unUse();
			}

			return false;
		}

		bool unUse()
		{
			if (useTextureCounter > 0)
			{
				--useTextureCounter;
				// Returns true only on the release that reaches zero. That release also drops the
				// map entry and hands the texture to LocalTextureCache, which destroys it when its
				// own count ends.
				if (useTextureCounter == 0)
				{
					if(texture != null)
					{
						map.Remove(texture);
						LocalTextureCache.UnUse(texture);
						texture = null;
					}
					return true;
				}
			}

			return false;
		}

		void setData(byte[] data)
		{
			try
			{
				var cache = getCacheStream();
				if (cache != null)
				{
					// Appends at the current end. Example: a 1000-byte stream and 200 bytes of
					// data give pos 1000, lenght 200 and a 1200-byte stream.
					var p = cache.Length;
					cache.Position = p;
					cache.Write(data, 0, data.Length);
					pos = p;
					lenght = data.Length;
					// Only the in-memory stream counts toward memUsage. The update holds memLock
					// because GetCacheMemoryUsage reads under the same lock.
					if(string.IsNullOrEmpty(cacheFileName))
					{
						lock (memLock)
						{
							memUsage += lenght;
						}
					}
				}
			}
			catch (Exception ex)
			{
				DebugConsole.LogError("{0}", ex);
			}
		}

		private TextureCache(byte[] data, FilterMode filterMode, bool noLongerReadable)
		{
			this.filterMode = filterMode;
			this.noLongerReadable = noLongerReadable;
			this.pos = -1;
			if (data != null)
			{
				setData(data);
				this.downloaded = true;
			}
		}

		void response(RequestAction actions)
		{
			// Every callback that receives a texture adds one use through use(), so each receiver
			// owns one release.
			if (actions.texture != null)
				actions.texture(use());
			if (actions.data != null)
				actions.data(getData());
			if (actions.texture_data != null)
				actions.texture_data(use(), getData());
		}

		public static void RefreshGameObjectTexture(iGUI.iGUIImage imgContent, Texture texture, Texture defaulTexture = null)
		{
			// With no target image the incoming texture would have no holder, so its use is
			// released at once.
			if (imgContent == null)
			{
				if (texture != null)
					texture.UnUse();
				return;
			}

			// Releases the image's previous texture before replacing it. The default texture is
			// assigned without taking a use, and a later UnUse on it returns false if it is not
			// cached.
			UnuseTexture(imgContent);
			imgContent.image = texture != null ? texture : defaulTexture;
		}

		public static void UnuseTexture(iGUI.iGUIImage imgContent)
		{
			if (imgContent != null && imgContent.image != null)
			{
				imgContent.image.UnUse();
				imgContent.image = null;
			}
		}

		public static void UnuseOverrideSpriteTexture(UnityEngine.UI.Image image)
		{
			if (image != null && image.overrideSprite != null)
			{
				var texture = image.overrideSprite.texture;
				if (texture != null)
					texture.UnUse();
				image.overrideSprite = null;
			}
		}

		public static void UnuseOverrideSpriteTexture(UnityEngine.UI.RawImage image)
		{
			if (image != null)
			{
				var texture = image.texture;
				if (texture != null)
					texture.UnUse();
				image.texture = null;
			}
		}

		public static void RefreshOverrideSprite(UnityEngine.UI.Image image, Texture texture)
		{
			if (texture == null)
			{
				UnuseOverrideSpriteTexture(image);
				return;
			}

			// A non-Texture2D texture or a missing image cannot take a sprite, so the texture's
			// use is released here.
			var tex2d = texture as Texture2D;
			if (tex2d == null || image == null)
			{
				texture.UnUse();
				return;
			}

			UnuseOverrideSpriteTexture(image);

			// The sprite wraps tex2d, so UnuseOverrideSpriteTexture later releases the same
			// texture through overrideSprite.texture.
			image.overrideSprite = TextureHelper.CreateSprite(tex2d);
		}

		public static void RefreshOverrideSprite(UnityEngine.UI.RawImage image, Texture texture)
		{
			if (texture == null)
			{
				UnuseOverrideSpriteTexture(image);
				return;
			}

			if (image == null)
			{
				texture.UnUse();
				return;
			}

			UnuseOverrideSpriteTexture(image);

			image.texture = texture;
		}

		public static void Request(string url, bool noLongerReadable, FilterMode filterMode, Action<Texture, byte[]> action)
		{
			Request(url, noLongerReadable, filterMode, new RequestAction { texture_data = action });
		}

		static void Request(string url, bool noLongerReadable, FilterMode filterMode, RequestAction actions)
		{
			var isWebUrl = ProjectHelper.IsUri(url);
			if (isWebUrl)
				url = TypeHelper.Escape(url);

			// Example: for a non-web path "img/a.png?v=2" with noLongerReadable false, the id is
			// "img/a.png" plus "r". Paths differing only in their query share one entry, while
			// readable and non-readable requests get separate ones.
			var paramsStart = url.IndexOf('?');
			var id = paramsStart == -1 ? url : url.Remove(paramsStart);
			id += noLongerReadable ? "nr" : "r";

			// An entry that failed or finished answers at once; an entry still loading queues the
			// callbacks.
			if (idMap.ContainsKey(id))
			{
				var cache = idMap[id];
				if (cache.error)
				{
					cache.response(actions);
					return;
				}

				if (cache.downloaded)
				{
					cache.response(actions);
					return;
				}

				cache.requests.Add(actions);
				return;
			}
			
			if (!isWebUrl)
			{
				var cache = new TextureCache(null, filterMode, noLongerReadable);
				idMap.Add(id, cache);

				// A path containing ".markers_cache" after its first character is not read now;
				// getData reads that file on each call.
				if (url.IndexOf(".markers_cache", StringComparison.InvariantCultureIgnoreCase) > 0)
				{
					cache.permanentFileName = url;
					cache.downloaded = true;
				}
				else
					try
					{
						var data = File.ReadAllBytes(url);
						cache.setData(data);
						cache.downloaded = true;
					}
					catch (Exception exc)
					{
						Debug.LogError("file: " + url + " Error: " + exc.ToString());
						cache.error = true;
					}

				// Local loads answer synchronously. After a read error, the callbacks get a null
				// texture and null data.
				cache.response(actions);
				return;
			}

			var newCache = new TextureCache(null, filterMode, noLongerReadable);
			idMap.Add(id, newCache);

			newCache.requests = new List<RequestAction>();
			newCache.requests.Add(actions);

			// The entry is already in idMap, so later requests for the same id queue on it until
			// this callback drains them.
			amazon.lib.Web.RequestCachedDowloadUrl(url, (res, path) =>
			{
				if (res != amazon.lib.Result.OK)
				{
					newCache.error = true;
					Debug.LogError(res + ", url: " + url);
				}
				else
					try
					{
						var data = File.ReadAllBytes(path);
						newCache.setData(data);
						newCache.downloaded = true;
					}
					catch (Exception exc)
					{
						Debug.LogError("file: " + url + " Error: " + exc.ToString());
						newCache.error = true;
					}

				if (newCache.requests != null)
				{
					var requests = newCache.requests;
					newCache.requests = null;

					foreach (var req in requests)
						newCache.response(req);
				}
			}, false);
		}
		
		/// <summary>
		/// Looks up the exact key, without the query stripping or the "r"/"nr" suffix that the
		/// url-based Request adds, so it matches entries keyed by raw path as RequestWithMethod and
		/// Add create them. Returns false without starting a load when no entry exists.
		/// </summary>
		public static bool Request(string path, Action<Texture> callback)
		{
			var act = new RequestAction { texture = callback };
			TextureCache cache;
			if(idMap.TryGetValue(path, out cache))
			{
				if(cache.error)
				{
					cache.response(act);
					return true;
				}

				if(cache.downloaded)
				{
					cache.response(act);
					return true;
				}

				cache.requests.Add(act);
				return true;
			}

			return false;
		}

		public static void RequestWithMethod(Action<Action> method, FilterMode filterMode, bool noLongerReadable, params string[] paths)
		{
			var workItems = new List<string>();

			foreach (var path in paths)
			{
				if (path == null)
					continue;

				TextureCache cache = null;
				// Paths not in idMap get a new entry with an empty request list. Paths already
				// present but not downloaded, including failed ones, are loaded again.
				if (!idMap.TryGetValue(path, out cache) || !cache.downloaded)
				{
					if (cache == null)
					{
						cache = new TextureCache(null, filterMode, noLongerReadable);
						cache.requests = new List<RequestAction>();
						idMap.Add(path, cache);
					}

					workItems.Add(path);
				}
			}

			if (workItems.Count == 0)
				return;

			// method decides when and on which thread the loading action runs. Inside it each path
			// is checked again, so a path loaded in the meantime is skipped.
			method(() =>
			{
				foreach (var path in workItems)
				{
					TextureCache cache;
					if (idMap.TryGetValue(path, out cache) && !cache.downloaded)
					{
						try
						{
							var data = File.ReadAllBytes(path);
							cache.setData(data);
							cache.downloaded = true;
						}
						catch (Exception exc)
						{
							Debug.LogError("file: " + path + " Error: " + exc.ToString());
							cache.error = true;
						}

						if (cache.requests != null)
						{
							var requests = cache.requests;
							cache.requests = null;

							foreach (var req in requests)
								cache.response(req);
						}
					}
				}
			});
		}

		public static void Request(string url, bool noLongerReadable, FilterMode filterMode, Action<Texture> action)
		{
			Request(url, noLongerReadable, filterMode, new RequestAction { texture = action });
		}

		public static void Request(string url, bool noLongerReadable, FilterMode filterMode, Action<byte[]> action)
		{
			Request(url, noLongerReadable, filterMode, new RequestAction { data = action });
		}

		public static void Add(string id, byte[] data, FilterMode filterMode, bool noLongerReadable)
		{
			// The first data stored for an id wins; later Adds with the same id are ignored.
			if (!idMap.ContainsKey(id))
			{
				var cache = new TextureCache(data, filterMode, noLongerReadable);
				idMap.Add(id, cache);
			}
		}

		public static void Remove(string id)
		{
			if (id == null)
				return;

			TextureCache cache;
			if (idMap.TryGetValue(id, out cache))
			{
				// Releases any live texture regardless of its use count before dropping the entry.
				Remove(cache.texture);
				idMap.Remove(id);
			}
		}

		public static bool Remove(Texture texture)
		{
			if (texture == null)
				return false;

			TextureCache cache;
			if (map.TryGetValue(texture, out cache))
			{
				cache.remove();
				return true;
			}

			return false;
		}

		public static bool Contains(string id)
		{
			// True only once the bytes are available; an entry that is loading or has failed gives
			// false.
			return idMap.ContainsKey(id) && idMap[id].downloaded;
		}

		public static Texture Use(string id)
		{
			if (idMap.ContainsKey(id))
			{
				TextureCache cache = idMap[id];
				if (cache.downloaded)
					return cache.use();
			}

			return null;
		}

		public static bool Use(Texture texture)
		{
			if (texture == null)
				return false;

			TextureCache cache;
			// Adds a use only to a texture that this cache decoded and still tracks.
			return map.TryGetValue(texture, out cache) && cache.use() != null;
		}

		public static bool UnUse(Texture texture)
		{
			if (texture == null)
				return false;

			TextureCache cache;
			if (map.TryGetValue(texture, out cache))
			{
				cache.unUse();
				return true;
			}

			return false;
		}

		public static byte[] Raw(string id)
		{
			if (idMap.ContainsKey(id))
			{
				TextureCache cache = idMap[id];
				if (cache.downloaded)
					return cache.getData();
			}

			return null;
		}

		public static void OnAppQuit()
		{
			// Closes and deletes only a file-backed cache; an in-memory stream is left as it is.
			deleteCacheFile();
		}
		
		static object memLock = new object();
		static long memUsage;
		public static long GetCacheMemoryUsage()
		{
			lock (memLock)
			{
				return memUsage;
			}
		}
	}

	public interface ITextureObject : IDisposable
	{
		Texture2D texture { get; }
	}

	public class CacheTexture : ITextureObject
	{
		public Texture2D texture { get; private set; }
		private readonly SynchronizationContext mainContext;

		/// <summary>
		/// Dispose releases one TextureCache use, but the constructor adds none, so the wrapper
		/// takes over a use that its creator already holds.
		/// </summary>
		public CacheTexture(Texture2D texture)
		{
			this.texture = texture;
			// Captured for the finaliser. It is null when the object is built on a thread without
			// a synchronization context, and the finaliser then posts nothing.
			mainContext = SynchronizationContext.Current;

			if (texture == null)
			{
				Debug.LogError("not supported");
				return;
			}
		}

		public void Dispose()
		{
			Unuse();
		}

		/// <summary>
		/// The finaliser runs on the GC thread, so the release is posted to the synchronization
		/// context captured at construction.
		/// </summary>
		~CacheTexture()
		{
			var tex = texture;
			// Cleared first, so the texture is released only once; after Dispose it is already
			// null and nothing is posted.
			texture = null;
			if (tex != null && mainContext != null)
				mainContext.Post(_ => TextureCache.UnUse(tex), null);
		}

		void Unuse()
		{
			if (texture != null)
			{
				TextureCache.UnUse(texture);
				texture = null;
			}
		}
	}

	public class LocalTexture : ITextureObject
	{
		public Texture2D texture { get; private set; }

		public LocalTexture(Texture2D texture)
		{
			this.texture = texture;

			if(texture == null)
			{
				Debug.LogError("not supported");
				return;
			}

			// Adds one LocalTextureCache use, which Dispose or the finaliser gives back.
			LocalTextureCache.Use(texture);
		}

		public void Dispose()
		{
			Unuse();
		}

		~LocalTexture()
		{
			// Runs on the finaliser thread, so LocalTextureCache.UnUse queues the release for
			// Update instead of changing the counts.
			Unuse();
		}

		void Unuse()
		{
			if (texture != null)
			{
				LocalTextureCache.UnUse(texture);
				texture = null;
			}
		}
	}

	public class SnapshotAndPreview
	{
		public byte[] Snapshot;
		public byte[] Preview;

		public const int PreviewWidth = 231;
		public const int PreviewHeight = 174;
		readonly bool isJpg;

		public string MimeType
		{
			get
			{
				if (Snapshot == null)
					return null;
				// Picks entry 1 of BaseAttachmentComment.Mime for JPEG data and entry 2 otherwise.
				var index = isJpg ? 1 : 2;
				return vim.Marker.BaseAttachmentComment.Mime[index];
			}
		}

		public SnapshotAndPreview(byte[] snapshot, byte[] preview, bool isJpg = false)
		{
			Snapshot = snapshot;
			Preview = preview;
			this.isJpg = isJpg;
		}

		/// <summary>
		/// Encodes the wrapped texture without destroying it, because the wrapper's owner still
		/// releases it.
		/// </summary>
		public SnapshotAndPreview(ITextureObject textureObj, bool toJpg = false) :
			this(textureObj.texture, false, toJpg)
		{
			
		}

		public SnapshotAndPreview(Texture2D snapshotTexture, bool destroyTexture, bool toJpg = false)
		{
			if (snapshotTexture == null)
			{
				// A null source leaves both arrays null, so MimeType returns null.
				Debug.LogError("issueScreenshot == null");
				Snapshot = null;
				Preview = null;
				isJpg = false;
			}
			else
			{
				Snapshot = toJpg ? snapshotTexture.EncodeToJPG() : snapshotTexture.EncodeToPNG();
				// The preview is always 231 by 174 pixels, and its intermediate texture is
				// destroyed after encoding.
				Texture2D screen = snapshotTexture.CropAndResize(PreviewWidth, PreviewHeight);
				Preview = toJpg ? screen.EncodeToJPG() : screen.EncodeToPNG();
				this.isJpg = toJpg;
				TextureHelper.DestroyTexture(screen);

				if (destroyTexture)
					TextureHelper.DestroyTexture(snapshotTexture);
			}
		}
	}

}
