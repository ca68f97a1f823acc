/*
 * Caches tile textures keyed by sheet guid and tile id, sharing one request per key among all
 * callers. FinishedRequest stores a loaded texture and fires the waiting callbacks, counting one
 * use per delivery. GetTexture loads bytes through the tiled image. GetTextureQueued runs
 * caller-supplied creators one at a time through texQueue. RemoveTileTextureFromCache releases one
 * use and destroys the texture at zero, or marks keys still loading for removal once they finish.
 */
using aux;
using UnityEngine;
using vim;
using System;
using System.Collections.Generic;
using System.Collections;

public class TilesTextureCache
{
    public static TilesTextureCache Instance { get { return aux.LSingleton<TilesTextureCache>.Instance; } }

	/// <summary>
	/// Key that is equal by both strings. The hash combines them with the 17/31 scheme, and both
	/// values must be non-null for hashing.
	/// </summary>
	public struct PairString : IEquatable<PairString>
	{
		public readonly string Value1;
		public readonly string Value2;

		public PairString(string value1, string value2)
		{
			Value1 = value1;
			Value2 = value2;
		}

		public override int GetHashCode()
		{
			unchecked 
			{
				int hash = 17;
				hash = hash * 31 + Value1.GetHashCode();
				hash = hash * 31 + Value2.GetHashCode();
				return hash;
			}
		}

		public bool Equals(PairString other)
		{
			return Value1 == other.Value1 && Value2 == other.Value2;
		}

		public override bool Equals(object other)
		{
			return other is PairString && Equals((PairString)other);
		}
	}

	/// <summary>
	/// One shared load per key: Texture stays null until it is loaded, and Callbacks collects the
	/// callers that asked before that.
	/// </summary>
	private class TextureRequest
	{
		public Texture2D Texture { get; set; }

		public List<Action<Texture2D>> Callbacks { get; } = new List<Action<Texture2D>>();
	}

    public static PairString MakeKey(string sheetGuid, string tileID)
    {
        return new PairString(sheetGuid, tileID);
    }

    /// <summary>
    /// A key is present while its load is pending or done; removing it makes late results be
    /// dropped.
    /// </summary>
    private readonly Dictionary<PairString, TextureRequest> requestsById = new Dictionary<PairString, TextureRequest>();


    /// <summary>
    /// Count of deliveries of each key's texture that are still in use: each delivery adds one, and
    /// each removal subtracts one.
    /// </summary>
    private readonly Dictionary<PairString, int> textureUsage = new Dictionary<PairString, int>();
    /// <summary>
    /// Keys whose removal was asked before their texture existed. Removal runs when loading
    /// finishes, or the entry is dropped when its queued job comes up.
    /// </summary>
    private readonly HashSet<PairString> texturesForLateRemoval = new HashSet<PairString>();
    private readonly Dictionary<PairString, Action<Texture2D>> textureDeleters = new Dictionary<PairString, Action<Texture2D>>();

    /// <summary>
    /// Set while a queued job runs, so new enqueues do not start a second one.
    /// </summary>
    private bool waitingForTask;
    private readonly Queue<Action> texQueue = new Queue<Action>();
	/// <summary>
	/// Keys whose queued job has not rendered yet, so ClearTextureQueue can drop their requests.
	/// </summary>
	private readonly HashSet<PairString> queuedTexKeys = new HashSet<PairString>();

    public bool IsRequestValid(PairString key)
    {
        return requestsById.ContainsKey(key);
    }

    public void WithdrawRequest(PairString key)
    {
        requestsById.Remove(key);
    }

    /// <summary>
    /// The dictionary indexer throws if the request was withdrawn, so callers check IsRequestValid
    /// first.
    /// </summary>
    public void FinishedRequest(PairString key, Texture2D texture)
    {
        requestsById[key].Texture = texture;
        FinishedLoadingTexture(key);
    }
    

    void RasterTileTextureCallback(PairString key, byte[] data)
    {
        // A null payload withdraws the request without calling its waiting callbacks; a later
        // GetTexture for the key starts a new load.
        if (data == null)
        {
            Debug.Log("Tiles GetTexture: Data is null");
            WithdrawRequest(key);
            return;
        }
        if (!IsRequestValid(key))
        {
            Debug.Log("Tiles GetTexture: Request is withdrawn");
            return;
        }

        Texture2D texture = TextureHelper.CreateFromBytes(data, "TilesTextureCache GetTexture", false, true, true, FilterMode.Bilinear, TextureWrapMode.Clamp);
        FinishedRequest(key, texture);
	}


	/// <summary>
	/// Gets the texture for a given tile. If the texture is missing in cache, it will be loaded from the server.
	/// </summary>
	/// <param name="tiledImageDescriptor"></param> It is weird but we have to pass TiledImage descriptor until LazyContent is removed
	/// <param name="sheetGuid"></param> Guid of the tile sheet
	/// <param name="tileID"></param> id of the specific tile in the sheet
	/// <param name="callback"></param> This callback will be called once the tile is loaded
	public void GetTexture(TiledImage tiledImageDescriptor, string sheetGuid, string tileID, Action<Texture2D> callback)
	{
		PairString key = MakeKey(sheetGuid, tileID);

		TextureRequest request = null;
		// An existing request either answers at once from the loaded texture, counting a use, or
		// queues the callback. Asking again also cancels any pending late removal.
		if (requestsById.TryGetValue(key, out request))
		{
			if (request.Texture != null)
			{
				callback(request.Texture);
				UseTexture(key);
			}
			else
			{
                request.Callbacks.Add(callback);
				texturesForLateRemoval.Remove(key);
			}
			return;
		}

        request = new TextureRequest();
		request.Callbacks.Add(callback);
		requestsById.Add(key, request);

		tiledImageDescriptor.RequestSheetTile(tileID, delegate (byte[] data) {
            RasterTileTextureCallback(key, data);
		});
	}

	private void DestroyTexture(Texture2D texture)
	{
		TextureHelper.DestroyTexture(texture);
	}

	public void ClearTextureQueue()
	{
		texQueue.Clear();
		// Drops pending jobs and their requests so later calls reload them; the waiting callbacks
		// of those requests are never called.
		foreach (var key in queuedTexKeys)
		{
			requestsById.Remove(key);
			texturesForLateRemoval.Remove(key);
		}
		queuedTexKeys.Clear();
		waitingForTask = false;
	}

	//this function set texture and mark it to delete to destroy memory leak
	public void GetTextureQueued(
		string sheetGuid,
		string tileID,
		Func<Action<Texture2D>, Texture2D> textureCreater,
		Action<Texture2D> textureDeleter,
		Action<Texture2D> callback)
	{
		PairString key = MakeKey(sheetGuid, tileID);

		TextureRequest request = null;
		if (requestsById.TryGetValue(key, out request))
		{
			if (request.Texture != null)
			{
				callback(request.Texture);
				UseTexture(key);
			}
			else
			{
                request.Callbacks.Add(callback);
				texturesForLateRemoval.Remove(key);
			}
			return;
		}

        request = new TextureRequest();
        request.Callbacks.Add(callback);
		requestsById.Add(key, request);
		
		queuedTexKeys.Add(key);

        // Applied to the creator's return value: sets filtering and wrapping, registers this key's
        // deleter and holds the texture while it renders.
        Action<Texture> onAllocated = delegate (Texture texture) {
            if (texture != null)
            {
                texture.filterMode = FilterMode.Bilinear;
                texture.wrapMode = TextureWrapMode.Clamp;
                textureDeleters[key] = textureDeleter;
                tempTextureHolder = texture;
            }
        };

        // Ends the job: stores a rendered texture, or on null withdraws the request only if it is
        // still the one this call created. Then it starts the next job.
        Action<Texture2D> onRendered = delegate (Texture2D texture) {
            if (texture != null && IsRequestValid(key))
            {
                FinishedRequest(key, texture);
            }
            else if (texture == null && IsRequestValid(key) && requestsById[key] == request)
            {
                WithdrawRequest(key);
                texturesForLateRemoval.Remove(key);
            }
            queuedTexKeys.Remove(key);
            tempTextureHolder = null;
            ProcessNextInQueue(false);
        };

        texQueue.Enqueue(delegate {
            // also check if we have desired texture had already been finished
            bool bLoaded = IsRequestValid(key);
            // A key marked for removal before its job runs is dropped instead of rendered, and the
            // queue moves on.
            if (bLoaded && texturesForLateRemoval.Contains(key))
            {
				requestsById.Remove(key);
                texturesForLateRemoval.Remove(key);
                bLoaded = false;
            }

            if (bLoaded)
            {
                var result = textureCreater(onRendered);
                onAllocated(result);
            }
            else
            {
                ProcessNextInQueue(false);
            }
        });
        // Starts the queue only when no job is running; otherwise this job waits for earlier jobs
        // to reach onRendered.
        ProcessNextInQueue();
    }

    void ProcessNextInQueue(bool bCheckWaiting = true)
    {
        // Finished jobs pass false, so the next job starts even though waitingForTask is still
        // set; an empty queue clears the flag.
        if (bCheckWaiting && waitingForTask)
            return;

        if (texQueue.Count == 0)
        {
            waitingForTask = false;
            return;
        }

        waitingForTask = true;
        var next = texQueue.Dequeue();
        next();
    }

    void UseTexture(PairString key)
    {
        if (textureUsage.ContainsKey(key))
            textureUsage[key]++;
        else
            textureUsage.Add(key, 1);
    }

    void UnUseTexture(PairString key)
    {
        if (textureUsage.ContainsKey(key))
            textureUsage[key]--;
    }

    void FinishedLoadingTexture(PairString key)
    {
        TextureRequest resOut = null;
        if (requestsById.TryGetValue(key, out resOut))
        {
            var waitingCallbacks = resOut.Callbacks;
            var texture = resOut.Texture;
            // Each waiting callback counts as one use, e.g. three callers give a usage of 3, which
            // needs three removals before the texture is destroyed.
            foreach (var callback in waitingCallbacks)
            {
                callback(texture);
                UseTexture(key);
            }
            waitingCallbacks.Clear();

            // A removal asked during loading is applied now, after the callbacks received the
            // texture.
            if (texturesForLateRemoval.Contains(key))
            {
                RemoveTileTextureFromCache(key);
                texturesForLateRemoval.Remove(key);
            }
	    }
    }

    public void RemoveTileTextureFromCache(string sheetGuid, string tileID)
	{
		PairString key = MakeKey(sheetGuid, tileID);
		RemoveTileTextureFromCache(key);
	}

	void RemoveTileTextureFromCache(PairString key)
	{
		TextureRequest resOut = null;
        if (!requestsById.TryGetValue(key, out resOut))
			return;

		int usageOut;
		bool foundUsage = textureUsage.TryGetValue(key, out usageOut);
		// A counted key with no uses left is ignored, so extra removals cannot push the count
		// below zero.
		if (foundUsage && usageOut <= 0)
			return;

        Texture2D texture = resOut.Texture;
        // Not loaded yet or never delivered: removal is deferred until loading finishes.
        if (texture == null || !foundUsage)
        {
            texturesForLateRemoval.Add(key);
            return;
        }

        UnUseTexture(key);
        if (textureUsage[key] > 0)
        {
            return;
        }

        Action<Texture2D> textureDeleter;
        // Uses the deleter registered by the queued path if there is one, else the default
        // destroy, then forgets every record of the key.
        if (textureDeleters.TryGetValue(key, out textureDeleter) && textureDeleter != null)
        {
            if (tempTextureHolder == texture)
                tempTextureHolder = null;
            textureDeleter(texture);
        }
        else
        {
            DestroyTexture(texture);
        }

		textureUsage.Remove(key);
		requestsById.Remove(key);
		textureDeleters.Remove(key);
    }

	bool debug = false;

    Texture tempTextureHolder;

    /// <summary>
    /// Debug overlay counting used textures, loaded textures, pending late removals and requests;
    /// it draws nothing while debug is false.
    /// </summary>
    void OnGUI()
	{
        if (!debug)
		    return;

		GUILayout.BeginArea(new Rect(0f, 0f, Screen.width, Screen.height));
		GUILayout.FlexibleSpace();
		GUILayout.BeginVertical();
		string s = "";
		int textUsageCount = 0;
		foreach (var item in textureUsage.Keys)
		{
			if (textureUsage[item] > 0)
				textUsageCount ++;
		}
		s = " Textures used " + textUsageCount;
		GUILayout.Label(s);

		int notNullTextures = 0;
		foreach (var item in requestsById.Values)
		{
            if (item.Texture != null)
				notNullTextures ++;
		}
		s = " notNullTextures " + notNullTextures;
		GUILayout.Label(s);
        s = " texturesForLateRemovalCount " + texturesForLateRemoval.Count;
        GUILayout.Label(s);
        s = " callbacksByIDCount " + requestsById.Count;
        GUILayout.Label(s);
        GUILayout.EndVertical();
		GUILayout.FlexibleSpace();
		GUILayout.EndArea();
	}
}
