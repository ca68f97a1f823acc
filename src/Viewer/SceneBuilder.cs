using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;
using UnityEngine.Profiling;
using aux;
using vim;
using ICSharpCode.SharpZipLib.Zip;
using System.IO;
using amazon.lib;
using Object = UnityEngine.Object;
using Debug = UnityEngine.Debug;
using Amazon.Util;


public partial class SceneBuilder
{

	public	class	TwoPlanes
	{
		public Vector3	n = new Vector3();
		public float	d1 = 0;
		public float	d2 = 0;

		public TwoPlanes	Clone()
		{
			TwoPlanes	p = new TwoPlanes();
			p.n = n;
			p.d1 = d1;
			p.d2 = d2;
			return p;
		}
	};

	public	class	ClippingBox
	{
		public TwoPlanes [] planes = null;

		public ClippingBox()
		{
			planes = new TwoPlanes[3];
			planes[0] = new TwoPlanes();
			planes[1] = new TwoPlanes();
			planes[2] = new TwoPlanes();
		}

		public ClippingBox	Clone()
		{
			ClippingBox	cb = new ClippingBox();
			for(int i = 0; i<cb.planes.Length;i++)
				cb.planes[i] = planes[i].Clone();
			return cb;
		}
	}


	public class IsolateController
	{
		public bool lastIsolateClashes { get; private set; }
		public bool lastIsolateSelections { get; private set; }

		public event Action OnLastIsolateClashesChanged;
		public event Action OnLastIsolateSelectionsChanged;

		public IsolateController() {}

		public void ApplyLastClashIsolate()
		{
			doRender = !lastIsolateClashes;
		}
		public void ApplyLastIssueSelectionIsolate()
		{
			doRender = !lastIsolateSelections;
		}
		public void ToggleIsolateForClashes()
		{
			lastIsolateClashes = !lastIsolateClashes;
			doRender = !lastIsolateClashes;
			if (OnLastIsolateClashesChanged != null)
				OnLastIsolateClashesChanged();
		}
		public void ToggleIsolateForIssueSelection()
		{
			lastIsolateSelections = !lastIsolateSelections;
			doRender = !lastIsolateSelections;
			if (OnLastIsolateSelectionsChanged != null)
				OnLastIsolateSelectionsChanged();
		}
		public void SetCameraShareIsolation(bool isolate)
		{
			doRender = !isolate;
		}
		public void ResumeRendering()
		{
			doRender = true;
		}
	}
	public static IsolateController	isolateController = new IsolateController();


	public readonly string vimRootName = "VIM";
	/// <summary>
	/// Feet per metre.
	/// </summary>
	public const float METER = 3.28084f;

	protected	static	SceneBuilder	instance;
	public static SceneBuilder Instance { get { return instance; } }
	public virtual bool IsOpened { get { return false; } }
	
	
	public const string StreamVIM = "StreamVIM";

	[DllImport(StreamVIM, EntryPoint = "SceneBuilder_PtrSize")]
	protected static extern int SceneBuilder_PtrSize();

	[DllImport(StreamVIM, EntryPoint = "SceneBuilder_GetTaskVM")]
	protected static extern UInt64	SceneBuilder_GetTaskVM();

	[DllImport(StreamVIM, EntryPoint = "SceneBuilder_LoadTexture")]
	protected static extern bool	SceneBuilder_LoadTexture(IntPtr file, Int64 offset, Int32 lenght, IntPtr args);

	[DllImport(StreamVIM, EntryPoint = "SceneBuilder_RequestTexture")]
	protected static extern void	SceneBuilder_RequestTexture(int indx, IntPtr args);

	[DllImport(StreamVIM, EntryPoint = "SceneBuilder_GetAnsferTexture")]
	protected static extern AnsferNativeTexture	SceneBuilder_GetAnsferTexture(ref int indx, ref IntPtr native, ref int errorCode);

	[DllImport(StreamVIM, EntryPoint = "SceneBuilder_CancelTextures")]
	protected static extern void	SceneBuilder_CancelTextures();

	[DllImport(StreamVIM, EntryPoint = "SceneBuilder_DeleteTexture")]
	protected static extern void	SceneBuilder_DeleteTexture(IntPtr native);

	[DllImport(StreamVIM, EntryPoint = "SceneBuilder_GetSupportedTextureFormat")]
	private static extern SupportedTextureFormat	SceneBuilder_GetSupportedTextureFormat();

	[DllImport(StreamVIM, EntryPoint = "SceneBuilder_CycleBuf_AllocTextureBuf")]
	protected static extern bool	SceneBuilder_CycleBuf_AllocTextureBuf(Int32 size, IntPtr args);

	[DllImport(StreamVIM, EntryPoint = "SceneBuilder_CycleBuf_FreeTextureBuf")]
	protected static extern void	SceneBuilder_CycleBuf_FreeTextureBuf(IntPtr args);
	
	[DllImport(StreamVIM, EntryPoint = "SceneBuilder_CycleBuf_Reset")]
	private static extern void	SceneBuilder_CycleBuf_Reset();

	[DllImport(StreamVIM, EntryPoint = "SceneBuilder_CycleBuf_Init")]
	private static extern void	SceneBuilder_CycleBuf_Init(IntPtr args);

	protected static GCHandle	GCHandleAlloc(object obj)
	{
		return GCHandle.Alloc(obj, GCHandleType.Pinned);
	}

	protected static IntPtr	GCHandleAddr(GCHandle handle)
	{
		return handle.AddrOfPinnedObject();
	}

	/// <summary>
	/// The first call allocates the shared buffer: strategy_max_mem_buf plus an eighth (100 MB plus
	/// 12.5 MB). Later calls only reset the native side.
	/// </summary>
	protected static void	initCycleBufMem()
	{
		if(strategy_cyclebuf_inited)
		{
			CycleBuf.Reset();
			return;
		}
		strategy_max_mem_buf	= 100*1024*1024;
		CycleBuf.Init(strategy_max_mem_buf + strategy_max_mem_buf/8);
		strategy_cyclebuf_inited	= true;
	}

	protected struct LoadTextureArgs
	{
		public byte[] buf;
	}

	protected struct CreateTextureArgs
	{
		public byte[] buf;
	}

	private struct CycleBuf_InitArgs
	{
		public byte[] buffer;
		public byte[]	byteArray;
		public Vector2[]	vector2Array;
		public Vector3[]	vector3Array;
		public Vector4[]	vector4Array;
		public Color32[]	color32Array;
		public int[]	intArray;
		public int[][] int2Array;
	}

	protected class CycleBuf
	{
		public	static	void	Reset()
		{
			SceneBuilder_CycleBuf_Reset();
		}

		/// <summary>
		/// The args struct is pinned only for the native init call and unpinned straight after. The
		/// empty typed arrays are handed over so that every field refers to an object.
		/// </summary>
		public static	void	Init(int bufSize)
		{
			buffer	= new byte[bufSize];
			System.Runtime.InteropServices.GCHandle handle;
			CycleBuf_InitArgs	args	= new CycleBuf_InitArgs();
			args.buffer	= buffer;
			args.byteArray	= byteArray;
			args.vector2Array	= vector2Array;
			args.vector3Array	= vector3Array;
			args.vector4Array	= vector4Array;
			args.color32Array	= color32Array;
			args.intArray	= intArray;
			args.int2Array	= int2Array;
			handle = SceneBuilder.GCHandleAlloc(args);

			SceneBuilder_CycleBuf_Init(SceneBuilder.GCHandleAddr(handle));

			handle.Free();
		}

		public	static	void	Clear()
		{
			lock(loc)
			{
				buffer	= null;
			}
		}

		protected	static	object	loc	= new object();
		protected	static	byte[]	buffer	= null;


		// initialize has to be used even these arrays are not used
		private static byte[]	byteArray	= new byte[0];
		private static Vector2[]	vector2Array	= new Vector2[0];
		private static Vector3[]	vector3Array	= new Vector3[0];
		private static Vector4[]	vector4Array	= new Vector4[0];
		private static Color32[]	color32Array	= new Color32[0];
		private static int[]	intArray	= new int[0];
		private static int[][]	int2Array	= new int[0][];
	}


	protected enum	AnsferNativeTexture
	{
		EMPTY	= 0,
		OK		= 1,
		WAIT	= 2,
	}

	protected enum	SupportedTextureFormat
	{
		UNKNOWN		= -1,	// just a marker
		DEFAULT		= 0,
		PVRTC		= 1,
		DXT			= 2,
	}

	private static SupportedTextureFormat	_supportedTextureFormat = SupportedTextureFormat.UNKNOWN;

	protected static SupportedTextureFormat supportedTextureFormat
	{
		get
		{
			if(_supportedTextureFormat== SupportedTextureFormat.UNKNOWN)
			{
				_supportedTextureFormat	= SceneBuilder_GetSupportedTextureFormat();
				Log.Write("SupportedTextureFormat: {0}", _supportedTextureFormat.ToString());
			}
			return _supportedTextureFormat;
	    }
	}
	

	public static	NativeTextureFormat	GetNativeTextureFormat()
	{
		switch(supportedTextureFormat)
		{
			case SupportedTextureFormat.PVRTC:	return NativeTextureFormat.PVRTC;
			case SupportedTextureFormat.DXT:	return NativeTextureFormat.DXT;
			default:							return NativeTextureFormat.NONE;
		}
	}

	public static	event	Action<Material>	UnityMaterialCreated;
	public static	event	Action<Material>	UnityMaterialDestroyed;

	protected static	void	sendUnityMaterialCreated(Material m)
	{
		if(m	!= null	)
		if(	UnityMaterialCreated != null	)
			UnityMaterialCreated(m);
	}

	protected static	void	sendUnityMaterialDestroyed(Material m)
	{
		if(m	!= null	)
		if(	UnityMaterialDestroyed != null	)
			UnityMaterialDestroyed(m);
	}

	public static	EventedProperty<bool>	IsPlaneCutPresentProp	= new EventedProperty<bool>();
	public static	EventedProperty<bool>	IsBoxCutPresentProp		= new EventedProperty<bool>();

	//////////////////////////////////////////////////////////////////////////
	// objects

	public virtual bool IsExistCollisions { get { return false; } }

	public virtual bool GetAaBbObjects(out Vector3 aabbMin, out Vector3 aabbMax)
	{
		aabbMin = default(Vector3);
		aabbMax = default(Vector3);
		return false;
	}

	public virtual ulong Obj_GetUniqueSceneId(Obj obj)
	{
		return 0;
	}

	public virtual IList<vim.EntryStringString> Obj_LoadProperties(Obj obj)
	{
		return null;
	}

	public virtual void Obj_BackLightWithColor(Obj obj, bool state, Color color, bool clash, bool opaque)
	{
	}

	public virtual vim.Marker.Selection Obj_GetSelection(Obj obj)
	{
		return null;
	}

	public virtual bool Obj_GetAABB(Obj obj, out Vector3 aabbMin, out Vector3 aabbMax)
	{
		aabbMin = default(Vector3);
		aabbMax = default(Vector3);
		return false;
	}

	public virtual bool Obj_ComputePos(Obj obj, out Vector3 pos)
	{
		pos = default(Vector3);
		return false;
	}

	public virtual bool Obj_ComputeRadius(Obj obj, out float r)
	{
		r = 0f;
		return false;
	}

	public virtual bool Obj_ComputePosAndRadius(Obj obj, out Vector3 pos, out float r)
	{
		pos = default(Vector3);
		r = 0f;
		return false;
	}

	public virtual Matrix4x4 Obj_GetInstanceMatrix(Obj obj)
	{
		return Matrix4x4.identity;
	}

	public virtual bool Obj_GetMeshTriangles(Obj obj, out Vector3[] vertices, out int[] indexes)
	{
		vertices = null;
		indexes = null;
		return false;
	}

	public virtual List<Obj> GetObjRelatives(Obj obj)
	{
		List<Obj>	relatives	= new List<Obj>();
		relatives.Add(obj);
		return relatives;
	}

	public virtual List<Obj> GetObjRelatives(vim.Marker.Selection selection)
	{
		return new List<Obj>();
	}

	public virtual List<Obj> GetObjRelatives(string authoring_tool_id)
	{
		return new List<Obj>();
	}

	public virtual void GetObjRelativesAsync(List<string> authoring_tool_ids, Func<int, List<Obj>, bool> answer)
	{
	}

	public virtual void GetObjRelativesAsync(List<vim.Marker.Selection> selection_list, Func<int, List<Obj>, bool> answer)
	{
	}

	public virtual void Close()
	{
	}

	public virtual void OnProjectUploadToCloud(ralveto.Project project)
	{
	}

	//////////////////////////////////////////////////////////////////////////
	// clipping
	protected	bool	_clipping = false;
	private		bool	lastEdgeEffect;
	private		MonoBehaviour	edgeEffect;

	public		bool	Clipping			{ get { return _clipping; } }

	protected	Plane	_clippingPlane = new Plane();
	public		Plane	ClippingPlane		{ get { return _clippingPlane; } }

	protected	ClippingBox	_clippingBox = new ClippingBox();
	public		ClippingBox	clippingBox		{ get { return _clippingBox; } }

		
	protected	List<Plane>	_clippingBoxPlanes = new List<Plane>{new Plane(), new Plane(), new Plane(), new Plane(), new Plane(), new Plane() };
	/// <summary>
	/// Rebuilds six planes from the three plane pairs: pair i gives (n, d1) at 2i and (-n, d2) at
	/// 2i+1. The same list is returned every time, so callers must not keep it across changes.
	/// </summary>
	public		List<Plane>	clippingBoxPlanes
	{
		get
		{
			TwoPlanes[]	tp = _clippingBox.planes;
			for(int i=0; i<tp.Length; i++)
			{
				Plane	p = new Plane(tp[i].n, tp[i].d1);
				Plane	p2 = new Plane(-tp[i].n, tp[i].d2);
				_clippingBoxPlanes[2*i+0] = p;
				_clippingBoxPlanes[2*i+1] = p2;
			}

			return	_clippingBoxPlanes;
		}
	}

	public bool IsSectionClipping { get; protected set; }
	public bool IsClippingCube { get; protected set; }
	public bool IsMapClipping { get; protected set; }
	public float MapClippingLevel { get; protected set; }
	public	Plane[]	test_clash_planes = new Plane[6];
	public void SetClippingPlane(Vector3 normal, float D, bool silently = false)
	{
		Shader.SetGlobalFloat("_ClipA1", normal.x);
		Shader.SetGlobalFloat("_ClipB1", normal.y);
		Shader.SetGlobalFloat("_ClipC1", normal.z);
		Shader.SetGlobalFloat("_ClipD1", D);
		// A single plane cut still writes a second distance 20 units further, so shaders that read
		// both D1 and D2 get a finite pair.
		Shader.SetGlobalFloat("_ClipD2", D + 20);

		SetSectionClipping(true);
		ToggleCubeCut(false);

		_clippingPlane.normal = normal;
		_clippingPlane.distance = D;


		ToggleClipping(true, silently);
	}

	public static event Action<bool>  ClippingChanging;
	protected static	void	SendClippingChanging(bool change) { if(ClippingChanging != null) ClippingChanging(change); }

	public static event Action  ClippingModeChanged;
	protected static	void	SendClippingModeChanged()
	{
		SceneBuilder    sb = SceneBuilder.Instance;
		IsPlaneCutPresentProp.Value = sb != null && sb.Clipping && sb.IsSectionClipping && !sb.IsClippingCube;
		IsBoxCutPresentProp.Value = sb != null && sb.Clipping && sb.IsSectionClipping && sb.IsClippingCube;
		if(ClippingModeChanged != null) ClippingModeChanged();
	}

	private void SetSectionClipping(bool clip)
	{
		bool	changed = IsSectionClipping != clip;
		IsSectionClipping = clip;
		Shader.SetGlobalFloat("_IsSectionCut", clip ? 1f : 0f);

		if(changed) SendClippingModeChanged();

		EnvClippingModeChanged();
	}

	private void ToggleCubeCut(bool enabled)
	{
		bool changed = (IsClippingCube != enabled);
		IsClippingCube = enabled;
		Shader.SetGlobalFloat("_IsCubeCut", enabled ? 1f : 0f);
		if (changed)
			SendClippingModeChanged();
		EnvClippingModeChanged();

	  }


	private bool	lastSSAO;
	/// <summary>
	/// Notifications go out even when the state does not change. Only a disable while clipping is
	/// actually active sends false. The keyword and settings changes below run only on a real
	/// transition.
	/// </summary>
	private void ToggleClipping(bool enable, bool silently)
	{
		if (!silently)
		{
			if (enable)
				SendClippingChanging(true);
			else
            {
				if (this._clipping)
					SendClippingChanging(false);
            }
		}
		
		if (this._clipping == enable)
			return;

		this._clipping	= enable;


		if (enable)
		{
			Shader.EnableKeyword("CLIPPING_PLANE");
			Shader.DisableKeyword("CLIPPING_PLANE_OFF");
			// Culling is switched off while clipping is on; RefreshCulling recomputes it from
			// settings when clipping is turned off.
			IsCullingOn = false; // we can't use culling for clipping
			// SSAO and the edge effect are saved and forced off while clipping is on. The disable
			// branch restores them from these saved values.
			lastSSAO = SettingsService.Instance.CurrentSettings.SSAO;
			SettingsService.Instance.CurrentSettings.SSAO	= false;
			SettingsService.Instance.CurrentSettings.SSAOChangable	= false;
			SettingsService.Instance.CurrentSettings.IsClippingActivated = true;

			if(edgeEffect	==	null && UnityHelpers.Camera3d	!=	null)
				edgeEffect	= UnityHelpers.Camera3d.GetComponent<EdgeDetectEffectNormals>();
			if(edgeEffect	!=	null)
			{
				lastEdgeEffect		= edgeEffect.enabled;
				edgeEffect.enabled	= false;
			}


		}
		else
		{
			Shader.DisableKeyword("CLIPPING_PLANE");
			Shader.EnableKeyword("CLIPPING_PLANE_OFF");
			// Restoring settings and the edge effect is wrapped so that a failure there still lets
			// RefreshCulling and the notifications run.
			try
			{
				if (SettingsService.Instance != null)
				{
					SettingsService.Instance.CurrentSettings.SSAOChangable	= true;
					SettingsService.Instance.CurrentSettings.SSAO	= lastSSAO;
					SettingsService.Instance.CurrentSettings.IsClippingActivated = false;
				}
			}
			catch(Exception ex) { Debug.LogException(ex); }
			try
			{
				if(edgeEffect	!=	null)
					edgeEffect.enabled	= lastEdgeEffect;
			}
			catch(Exception ex) { Debug.LogException(ex); }
			RefreshCulling();
		}


		SendClippingModeChanged();

		EnvClippingModeChanged();

	}

	public void TurnOffClippingHighlight()
	{
		SetClippingHighlightThickness(-1f);
	}

	private float clippingHighlightThickness;
	public void SetClippingHighlightThickness(float thickness)
	{
		if(!Mathf.Approximately(this.clippingHighlightThickness, thickness))
		{
			this.clippingHighlightThickness = thickness;
			Shader.SetGlobalFloat("_HighlightThickness", this.clippingHighlightThickness);
		}
	}

	public void SetMapClipping(float ylevel, bool silently = false)
	{
		IsMapClipping			= true;
		MapClippingLevel	= ylevel;
		Shader.SetGlobalFloat("_MapLevel", ylevel);
		Shader.SetGlobalFloat("_IsMapEnabled", 1f);
		ToggleClipping(true, silently);
	}

	public void DisableMapClipping(bool silently = false)
	{
		IsMapClipping = false;
		Shader.SetGlobalFloat("_IsMapEnabled", 0f);

		// Clipping as a whole stays on while either the section cut or the map cut is active.
		if (!this.IsSectionClipping && !this.IsMapClipping)
			ToggleClipping(false, silently);
	}

	public void DisableSectionClipping(bool silently = false)
	{
		SetSectionClipping(false);

		if (!this.IsSectionClipping && !this.IsMapClipping)
			ToggleClipping(false, silently);
	}

	/// <summary>
	/// Turns off the section cut and the map cut, then forces clipping off even when
	/// DisableMapClipping has already done so; the repeated call returns early.
	/// </summary>
	public void DisableClipping(bool silently = false)
	{
		SetSectionClipping(false);
		DisableMapClipping(silently);
		ToggleClipping(false, silently);
	}

	public void SetClippingCube(Vector3 normal_P, float dp1, float dp2, Vector3 normal_K, float dk1, float dk2, Vector3 normal_M, float dm1,  float dm2, bool silently = false)
	{
		Shader.SetGlobalFloat("_ClipA1", normal_P.x);
		Shader.SetGlobalFloat("_ClipB1", normal_P.y);
		Shader.SetGlobalFloat("_ClipC1", normal_P.z);
		Shader.SetGlobalFloat("_ClipD1", dp1);
		Shader.SetGlobalFloat("_ClipD2", dp2);

		Shader.SetGlobalFloat("_ClipA3", normal_K.x);
		Shader.SetGlobalFloat("_ClipB3", normal_K.y);
		Shader.SetGlobalFloat("_ClipC3", normal_K.z);
		Shader.SetGlobalFloat("_ClipD3", dk1);
		Shader.SetGlobalFloat("_ClipD4", dk2);

		Shader.SetGlobalFloat("_ClipA5", normal_M.x);
		Shader.SetGlobalFloat("_ClipB5", normal_M.y);
		Shader.SetGlobalFloat("_ClipC5", normal_M.z);
		Shader.SetGlobalFloat("_ClipD5", dm1);
		Shader.SetGlobalFloat("_ClipD6", dm2);

		SetSectionClipping(true);
		ToggleCubeCut(true);

		TwoPlanes	P = clippingBox.planes[0];
		P.n		= normal_P;
		P.d1	= dp1;
		P.d2	= dp2;



		TwoPlanes	K = clippingBox.planes[1];
		K.n		= normal_K;
		K.d1	= dk1;
		K.d2	= dk2;



		TwoPlanes	M = clippingBox.planes[2];
		M.n		= normal_M;
		M.d1	= dm1;
		M.d2	= dm2;

		ToggleClipping(true, silently);
	}

	protected void RefreshCulling()
	{

		IsCullingOn = !SettingsService.Instance.CurrentSettings.AreTotalDobleSidedMaterialsEnabled;
	}

	protected virtual void EnvClippingModeChanged()
	{
	}
	


	protected enum	ClippingSegmentPlaneType
	{
		NO_CLIP,
		EMPTY,
		SEGMENT
	}

	/// <summary>
	/// Clips segment s0-s1 to the negative side of the plane, which is the side kept. NO_CLIP means
	/// the segment is fully kept, EMPTY means fully removed, and SEGMENT means p0/p1 were trimmed.
	/// Distances within ZERO_TOLERANCE count as on the plane.
	/// </summary>
	protected ClippingSegmentPlaneType	clippingSegmentPlane(Vector3 s0, Vector3 s1, Plane plane, out Vector3 p0, out Vector3 p1)
	{
		p0	=	s0;
		p1	=	s1;

		float	dist0	= Vector3.Dot(plane.normal, s0) + plane.distance;
		float	dist1	= Vector3.Dot(plane.normal, s1) + plane.distance;

		if(Math.Abs(dist0) < ZERO_TOLERANCE)
			dist0	= 0f;
		if(Math.Abs(dist1) < ZERO_TOLERANCE)
			dist1	= 0f;

		float	mm	= dist0*dist1;
		if(mm<0)
		{
			// Interpolates by the share of the distance on the s0 side. Example: distances -1 and
			// 3 put the cut a quarter of the way from s0.
			Vector3	v	= Vector3.Lerp(s0, s1, Math.Abs(dist0) / (Math.Abs(dist0)+Math.Abs(dist1)));
			if(dist0 < 0)
				p1 = v;
			else
				p0 = v;
			return ClippingSegmentPlaneType.SEGMENT;
		}
		if(mm>0)
		{
			if(dist0 > 0f)
				return ClippingSegmentPlaneType.EMPTY;
			else
				return ClippingSegmentPlaneType.NO_CLIP;
		}
		{
			if(dist0 > 0f || dist1 > 0f)
				return ClippingSegmentPlaneType.EMPTY;
			else
				return ClippingSegmentPlaneType.NO_CLIP;
		}
	}
	
	//////////////////////////////////////////////////////////////////////////

	protected	Plane[]	GenerateBoxPlanesAroundPoint(Vector3 position, float distance)
	{
		Plane[]	planes	= new Plane[6];

		float	d	= distance;

		Vector3	bbf_l = new Vector3(position.x - d, position.y - d, position.z + d);
		Vector3	bbf_r = new Vector3(position.x + d, position.y - d, position.z + d);
		Vector3	bbr	= new Vector3(position.x + d, position.y - d, position.z - d);
		Vector3	bbr_l = new Vector3(position.x - d, position.y - d, position.z - d);

		Vector3	btf_l = new Vector3(position.x - d, position.y + d, position.z + d);
		Vector3	btf = new Vector3(position.x + d, position.y + d, position.z + d);
		Vector3	btr = new Vector3(position.x + d, position.y + d, position.z - d);
		Vector3	btr_l   = new Vector3(position.x - d, position.y + d, position.z - d);

		planes[0]	= new Plane(bbf_l, bbf_r, bbr);
		planes[1]	= new Plane(bbf_r, bbf_l, btf_l);
		planes[2]	= new Plane(btr, bbr, bbf_r);
		planes[3]	= new Plane(bbr, btr, btr_l);
		planes[4]	= new Plane(bbf_l, bbr_l, btr_l);
		planes[5]	= new Plane(btr_l, btf, btf_l);

		return	planes;
	}

	//////////////////////////////////////////////////////////////////////////


	private	bool	_isCullingOn = true;

	public bool IsCullingOn
	{
		set
		{
			if(_isCullingOn == value)
				return;
			_isCullingOn = value;
			renderDisableScreenshotRequest();
			

		}
		get { return _isCullingOn; }

	}

	public	bool InScreenShotSetting = false;

	//////////////////////////////////////////////////////////////////////////
	// aviMode stuffafs

	private bool	_aviMode = false;
	public bool IsAviMode
	{
		set
		{
			if(_aviMode == value)
				return;

			if(value == true)
				renderDisableScreenshotRequest();
		    _aviMode = value;
			
		}
		get { return _aviMode; }
	}
	
	public virtual bool IsAviModeFrameReady
	{
		get
		{
			return false;
		}
	}


	//////////////////////////////////////////////////////////////////////////
	// render stuff

	public static	event	Action<bool>	OnSceneRenderChanged;
	protected static	bool	_render = true;
	public static bool doRender
	{
		get{return _render;}
		// Every assignment asks for a new frame. The change event fires only when the value
		// actually flips.
		private set
		{
			bool	last	= _render;
			_render	= value;
			if(SceneBuilder.Instance != null)
					SceneBuilder.Instance.renderDisableScreenshotRequest();
			if(last	!=	_render)
			{
				if(OnSceneRenderChanged != null)
					OnSceneRenderChanged(_render);
			}
		}
	}

	public virtual void renderScene(Camera renderCamera, Camera depthCamera)
	{

	}

	public static void	 RefreshRender()
	{
		if(SceneBuilder.Instance != null)
		if(SceneBuilder.Instance.IsOpened)
			SceneBuilder.Instance.renderDisableScreenshotRequest();
	}

	
	public virtual void renderMakeScreenshot()
	{
	}

	public virtual void	renderDisableScreenshotRequest()
	{
	}

	public virtual RenderTexture	RenderImage	{ get { return null; } }

	public virtual bool	IsScreenShotExist()
	{
		return false;
	}

	public virtual bool	ScreenShotTop	{ get; set; }

	public void	MakeScreenshotTop(out bool willBeAvaliable)
	{
		ScreenShotTop	= true;
		willBeAvaliable	= ScreenShotTop;
	}

	public void	ClearScreenShotTop()
	{
		ScreenShotTop	= false;
	}

	public virtual void	Update()
	{
	}

	//////////////////////////////////////////////////////////////////////////
	// raycast

	public virtual bool Raycast(Ray ray, out RaycastHitObj hit)
	{
		hit = default(RaycastHitObj);
		return false;
	}

	public bool Raycast(Ray ray, out RaycastHitObj hit, float distance)
	{
		// Layer 13 is excluded from the default raycast mask.
		int	layerMask	= Physics.DefaultRaycastLayers & ~(1 << 13);
		return Raycast(ray, out hit, distance, layerMask);
	}

	public bool Raycast(Ray ray, out RaycastHitObj hit, float distance, int layerMask)
	{
		return Raycast(ray, out hit, distance, layerMask, true);
	}

	public virtual bool Raycast_noCheckForTransparency(Ray ray, out RaycastHitObj hit, float distance, int layerMask)
	{
		hit = default(RaycastHitObj);
		return false;
	}

	public virtual bool Raycast(Ray ray, out RaycastHitObj hit, float distance, int layerMask, out Vector3 vert0, out Vector3 vert1, out Vector3 vert2)
	{
		hit = default(RaycastHitObj);
		vert0 = default(Vector3);
		vert1 = default(Vector3);
		vert2 = default(Vector3);
		return false;
	}

	public virtual bool Raycast(Ray ray, out RaycastHitObj hit, float distance, int layerMask, bool usePhysics)
	{
		hit = default(RaycastHitObj);
		return false;
	}

	public virtual bool RaycastClash(Ray ray, Obj obj, out RaycastHitObj hit, float distance)
	{
		hit = default(RaycastHitObj);
		return false;
	}

	public virtual bool beginCollectTriangles(Vector3 pUp, Vector3 pDown, float radius, Vector3 motion, int layerMask)
	{
		return false;
	}

	public virtual void endCollectTriangles()
	{
	}

	public struct RaycastHitObj
	{
		public object	obj;
		public float	distance;
		public Vector3	point;
		public Vector3	normal;
		public bool		backface;
	}

	protected	static	long	strategy_red_zone_mem = 30*1024*1024;
	protected	static	long	strategy_yellow_zone_mem = 40*1024*1024;
	

	protected	static	int		strategy_max_mem_buf	= 20*1024*1024;

	protected	static	bool	strategy_cyclebuf_inited	= false;

	protected	static	long	_strategy_max_frustum_mem	= 3000L*1024*1024/4;
	protected	static	long	_strategy_min_frustum_mem	= 300L*1024*1024/4;
	protected	static	long	_strategy_max_mem	= 8000L*1024*1024/4;
	protected	static	long	_strategy_min_mem	= 300L*1024*1024/4;
	
	protected static long startegy_min_app_mem = 0;

////////////////////////////////////////////////////////////////////////////
// easy memory management 
	public class	MemReserve : IDisposable
	{
		protected	Action<MemReserve>	answer	= null;
		protected	bool	ready	= false;
		
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private const	long	MB	= 1024*1024;
		public	bool	Ready { get{ return ready; } }
		
		private void Dispose(bool disposing)
		{
			close();
		}

		public virtual bool IsDisposed { get { return true; } }

		~MemReserve()
		{
			Dispose(false);
		}

		protected virtual void close()
		{
		}

		protected void doAnswer()
		{
			// The callback is cleared before it runs, so it fires at most once.
			Action<MemReserve>	a	= answer;
			answer	= null;
			if(a	!=	null)
				a(this);
		}

		//////////////////////////////////////////////////////////////
		// answer
		protected	class	Updater
		{
			WeakReference	weak;
			public Updater(MemReserve reserve)
			{
				weak	= new WeakReference(reserve);
			}
			/// <summary>
			/// Polls on the Unity dispatcher until the reservation is ready. The weak reference
			/// lets an abandoned reservation be collected, which stops the polling.
			/// </summary>
			public void update()
			{
				MemReserve	reserve	= weak.Target as MemReserve;
				if(reserve != null)
				if(!reserve.IsDisposed)
				{
					reserve.update();
					if(!reserve.Ready)
						UnityDispatcher.BeginInvoke(update);
				}
			}
		}

		protected virtual void update()
		{
		}

		// this function must return immediately
		public MemReserve(Action<MemReserve> answer)
		{
			this.answer	= answer;

		}

		/// <summary>
		/// With no open scene the reservation is ready right away and the callback runs on the
		/// calling thread before this returns.
		/// </summary>
		public static MemReserve RequestMB(int mb, Action<MemReserve> answer)
		{
			// in case of empty or closed scene don't wait
			if(Instance == null || !Instance.IsOpened)
			{
				MemReserve	memReserve	= new MemReserve(answer);
				memReserve.ready	= true;
				memReserve.doAnswer();
				return memReserve;
			}

			// after above condition instance is Not null (multithread access)
			long	sizeBytes	= (long)mb*MB;
			return Instance.MemReserveRequest(sizeBytes, answer);
		}
	}

//////////////////////////////////////////////////////////////////////////

	public	const	int	MEMORY_FOR_NEW_ISSUE_MB	= 50;
	public	const	int	MEMORY_FOR_PHOTO_MB	= 4096;	// memory for issue and image capturing

	public static long	stategyGetMemApp()
	{
		return 0;
	}
	public static long	stategyGetMemAvailable()
	{
		return 0;
	}

	protected virtual MemReserve MemReserveRequest(long memSizeBytes, Action<MemReserve> answer)
	{
		return new MemReserve(answer);
	}	
	
	public virtual void strategyOnLowMemoryWarning()
	{
	}


	//////////////////////////////////////////////////////////////////////////
	// interface to renderer
		
	protected virtual void keyDispatcher(Event e)
	{
	}

	protected virtual void mainWindow()
	{
	}

	public static void	KeyDispatcher(Event e)
	{
		if(e.rawType	==	EventType.Used)	return;
		if(e.keyCode	== KeyCode.X && e.modifiers.Has(EventModifiers.Control) && e.modifiers.Has(EventModifiers.Shift))
			IsVisible	^= true;
		if(Instance	!=	null)
			Instance.keyDispatcher(e);
	}

	private static bool IsVisible
	{
		get
		{
			return _isVisible;
		}
		set
		{
			if(_isVisible == value) return;

			_isVisible = value;
			PlayerPrefs.SetInt(DebugWindowIsVisibleKey, _isVisible ? 1 : 0);
		}
	}
	private static bool _isVisible = true;

	private const string DebugWindowPositionXKey = "DebugWindowPositionXKey";
	private const string DebugWindowPositionYKey = "DebugWindowPositionYKey";
	private const string	DebugWindowIsVisibleKey	= "DebugWindowIsVisibleKey";

	protected static GUIStyle	textStyle;
	private static Rect rect	= new Rect(0,0,0,0);

	private static Vector2 scrollPosition = new Vector2();

	public static	void	Repaint()
	{
		if(rect.width == 0)
		{
			rect.x = PlayerPrefs.GetFloat(DebugWindowPositionXKey, 10 );
			rect.y = PlayerPrefs.GetFloat(DebugWindowPositionYKey, 10 );

			rect.width = 450 * UnityHelpers.ui3Scale;
			rect.height = 350 * UnityHelpers.ui3Scale;
			IsVisible = PlayerPrefs.GetInt(DebugWindowIsVisibleKey, 1) == 1;
		}

		if (!IsVisible) return;
		
		if( textStyle == null )
		{
			textStyle = new GUIStyle(GUI.skin.label);
			// The font scale is rounded up to a whole number before multiplying.
			textStyle.fontSize = (int)(14*Mathf.CeilToInt(UnityHelpers.ui3Scale));
			textStyle.normal.textColor=Color.green;
		}
		GUI.Box(rect, GUIContent.none, GUI.skin.box);

		// The window position is saved on every repaint, which keeps it across sessions.
		rect	= GUI.Window(1000, rect, MainWindow, "Statistic", GUI.skin.window);

		PlayerPrefs.SetFloat( DebugWindowPositionXKey, rect.x );
		PlayerPrefs.SetFloat( DebugWindowPositionYKey, rect.y );

		GUI.BringWindowToFront(1000);
	}

	private static void MainWindow(int windowID)
	{
		GUILayout.BeginVertical();
		scrollPosition = GUILayout.BeginScrollView(scrollPosition);
		if (SceneBuilder.Instance != null && SceneBuilder.Instance.IsOpened)
		{
			SceneBuilder.Instance.mainWindow();
		}
		else
		{
			float f = Time.deltaTime;
			float fps = 0;
			float fpsMax = 0;
			if (f > 0)
			{
				fps = 1 / f;
			}

			GUILayout.Label(String.Format("Fps:{0:0.00}/{1:0.00}", fps, fpsMax),
				textStyle);

			GUILayout.Label("___________ memory ___________");
			GUILayout.Label(
				String.Format("VM: {0:0.00} Mono {1:0.00}/{2:0.00}",
				(float)SceneBuilder_GetTaskVM()/(1024*1024),
				(float)System.GC.GetTotalMemory(false)/(1024*1024),
				(float)UnityEngine.Profiling.Profiler.GetMonoHeapSizeLong()/(1024*1024)),
				textStyle);
		}
		GUILayout.Label("___________ RT ___________");
		string rt = (UnityHelpers.Camera3d != null && UnityHelpers.Camera3d.targetTexture != null) ?
			UnityHelpers.Camera3d.targetTexture.ToString() : "screen";
		int width = UnityHelpers.Width3d;
		int height = UnityHelpers.Height3d;
		GUILayout.Label(String.Format("3d camera render to: {0}\nresolution: {1}x{2}", rt, width, height), textStyle);
		
		GUILayout.Label(String.Format("2d screen: {0}x{1}", UnityHelpers.NativeScreenWidth, UnityHelpers.NativeScreenHeight), textStyle);
		GUILayout.Label(String.Format("dpi: {0}", Screen.dpi), textStyle);
		GUILayout.Label("____________ end __________");
		GUILayout.EndScrollView();
		GUILayout.EndVertical();
		GUI.DragWindow();
	}

	// cur - prev
	public static int DeltaTicks(int cur, int prev)
	{
		cur	&=	0x7fffffff;
		prev&=	0x7fffffff;
		if(cur>=prev)	return cur-prev;
		return cur + (0x7fffffff-prev);
	}

	private void checkTimer()
	{
		Stopwatch sw = new Stopwatch();
		sw.Start();
		for (int j = 0; j < 100; ++j)
		{
			long i = sw.ElapsedMilliseconds;
			if(i < 0)
				DebugConsole.Log("SceneBuilder: BAD BIOS {0}", i);
			Thread.Sleep(1);
		}

		// Spins until the tick counter changes, to measure how fine the counter is.
		int a=Environment.TickCount;
		int b;
		while ((b=Environment.TickCount) == a) ;
		DebugConsole.Log("SceneBuilder: Environment.TickCount Min Interval: {0}[sec]", (b-a)*0.001f);
	}


	//////////////////////////////////////////////////////////////////////////
	// some helper stuff
	public static Color32[] FlipPixels(Texture2D source)
	{
		Color32[] pixelArray = source.GetPixels32();
		for (int i = 0; i < source.width; i++)
		{
			for (int j = 0; j < source.height / 2; j++)
			{
				int currentIndex = j * source.width + i;
				int oppositeIndex = (source.height - j - 1) * source.width + (source.width - i - 1);
				Color32 tempPixelValue = pixelArray[oppositeIndex];
				Color32 currentPixelValue = pixelArray[currentIndex];
				pixelArray[oppositeIndex] = currentPixelValue;
				pixelArray[currentIndex] = tempPixelValue;
			}
		}
		return pixelArray;
	}

	//Function to flip the texture
	public static Texture2D FlipTexture(Texture2D source)
	{
		Color32[] pixelArray = FlipPixels(source);
		source.SetPixels32(pixelArray);
		source.Apply();
		return source;
	}

	/// <summary>
	/// Rounds up to a power of two by spreading the top set bit downward. Example: 300 becomes 512,
	/// and 256 stays 256. An input of 0 wraps to 0.
	/// </summary>
	public static	uint	NextPOT(uint x)
	{
		--x;
		x |= x >> 1;
		x |= x >> 2;
		x |= x >> 4;
		x |= x >> 8;
		x |= x >> 16;
		return x + 1;
	}

	Matrix4x4	Matrix4x4FromQuat(Quaternion q)
	{
		float s	= q.x*q.x + q.y*q.y + q.z*q.z + q.w*q.w;
		float s2 = s > 0.0 ? 2.0f/s : 0.0f;
		float xs	= q.x*s2;
		float ys	= q.y*s2;
		float zs	= q.z*s2;
		float wx	= q.w*xs;
		float wy	= q.w*ys;
		float wz	= q.w*zs;
		float xx = q.x*xs;
		float xy = q.x*ys;
		float xz = q.x*zs;
		float yy = q.y*ys;
		float yz = q.y*zs;
		float zz = q.z*zs;

		Matrix4x4	m	= new Matrix4x4();
		m.m00	= (1.0f - (yy + zz));
		m.m01	= xy - wz;
		m.m02	= xz + wy;
		m.m03	= 0.0f;
		
		m.m10	= xy + wz;
		m.m11	= 1.0f - (xx + zz);
		m.m12	= yz - wx;
		m.m13	= 0.0f;

		m.m20	= xz - wy;
		m.m21	= yz + wx;
		m.m22	= 1.0f - (xx + yy);
		m.m23	= 0.0f;

		m.m30	= 0.0f;
		m.m31	= 0.0f;
		m.m32	= 0.0f;
		m.m33	= 1.0f;

		return	m;
	}

	Matrix4x4 Matrix4x4ChangeSign(Matrix4x4 m)
	{
		m.m00	*= 1;	m.m01	*=-1;	m.m02	*=-1;
		m.m10	*=-1;	m.m11	*= 1;	m.m12	*= 1;
		m.m20	*=-1;	m.m21	*= 1;	m.m22	*= 1;
		return	m;
	}


	protected static bool intersectRayTriangle(	ref Ray ray, ref Vector3 v0, ref Vector3 v1, ref Vector3 v2, ref float t, ref bool backface)
	{
		Vector3 e1		= v1 - v0;
		Vector3 e2		= v2 - v0;

		Vector3 p		= Vector3.Cross(ray.direction, e2);
		float det	= Vector3.Dot(e1, p);
		// Möller–Trumbore test. A near-zero determinant means the ray runs parallel to the
		// triangle. Only hits with t > 0 count.
		if(det> -Mathf.Epsilon && det < Mathf.Epsilon)
			return false;

		// Calculate distance from vert0 to ray origin
		float inv_det  = 1.0f/det;
		Vector3 t_vec	= ray.origin - v0;
		float u = Vector3.Dot(t_vec, p)*inv_det;
		if(u < 0.0f || u > 1.0)
			return	false;

		// Prepare to test v parameter
		Vector3 q		= Vector3.Cross(t_vec, e1);
		float v = Vector3.Dot(ray.direction, q)*inv_det;
		if(v<0 || u+v>1)
			return false;

		t = Vector3.Dot(e2, q)*inv_det;
		// A negative determinant means the ray meets the triangle from its back side.
		backface	= (det < Mathf.Epsilon);
		return (t>0);
	}

	private	static	bool	IntersectRayTriangle(Ray ray, Vector3 p0, Vector3 p1, Vector3 p2, ref float dist)
	{
		Vector3	b0	= p1-p0;
		Vector3	b1	= p2-p0;
		Vector3	normal	= Vector3.Cross(b0, b1);

		if(normal.sqrMagnitude <= Mathf.Epsilon)
			return false;

		normal.Normalize();

		Vector3		d = ray.origin - p0;
		float		a0 = -Vector3.Dot(normal, d);
		float		a1 = Vector3.Dot(normal, ray.direction);

		// vector collinear to plane?
		if(Mathf.Abs(a1) <= Mathf.Epsilon)
			return false;

		float		a = a0 / a1;
		if(a < 0.0f)
			return false;	// ray backwards plane direction

		Vector3		Q = ray.origin + a * ray.direction;
		float		fDdE0 = Vector3.Dot(b0, b0);
		float		fDdE1 = Vector3.Dot(b0, b1);
		float		fE1dE1 = Vector3.Dot(b1, b1);
		Vector3     DmV0 = Q - p0;
		float		fE0dDmV0 = Vector3.Dot(DmV0, b0);
		float		fE1dDmV0 = Vector3.Dot(DmV0, b1);

		float		fDet = fDdE1 * fDdE1 - fDdE0 * fE1dE1;
		float		fAlpha = (fDdE1 * fE1dDmV0 - fE1dE1 * fE0dDmV0) / fDet;
		if(fAlpha < 0.0f || fAlpha > 1.0f)
			return false;

		float		fBeta = (fDdE1 * fE0dDmV0 - fDdE0 * fE1dDmV0) / fDet;
		if(fBeta < 0.0f || (fAlpha + fBeta) > 1.0f)
			return false;

		dist	= a;

		return true;
	}

	/// <summary>
	/// The quadratic is solved in the stable form, which avoids cancellation. When the origin is
	/// inside the sphere the result is t = 0.
	/// </summary>
	private static bool intersectRaySphere(Ray ray, Vector3 center, float radius, ref float t)
	{
		float			A	= Vector3.Dot(ray.direction, ray.direction);
		Vector3     m	= ray.origin - center;
		float			B	= 2.0f * Vector3.Dot(ray.direction, m);
		float			C	= Vector3.Dot(m, m) - radius * radius;

		float		D = B * B - 4.0f * A * C;
		if(D < 0.0f)
		{
			return false;
		}
		float		e	= Mathf.Sqrt(D);
		float		h;
		if(B < 0)
		{
			h	= (-B - e) * 0.5f;
		}
		else
		{
			h	= (-B + e) * 0.5f;
		}
		float		ta	= h / A;
		float		tc = C / h;
		if(ta > tc)
		{
			float		t2 = ta;
			ta = tc;
			tc = t2;
		}

		if(tc < 0)
		{
			return false;
		}

		if(ta < 0)
		{
			t = 0;
			return true;
		}

		t = ta;
		return true;

	}
	//////////////////////////////////////////////////////////////////////////
	///
	//Line code from here:
	//http://mathworld.wolfram.com/Point-LineDistance3-Dimensional.html

	public static Vector3 nearestPointInLineSegment(ref Vector3 point, ref Vector3 line0, ref Vector3 line1)
	{
		Vector3 result = default(Vector3);

		Vector3 lineAxis = line1 - line0;
		if(lineAxis.x == 0 && lineAxis.y == 0 && lineAxis.z == 0)
		{
			result = line0;
		}
		else
		{
			float parameter = Vector3.Dot(point - line0, lineAxis) / Vector3.Dot(lineAxis, lineAxis);

			if(parameter < 0)
				parameter = 0;
			else if(parameter > 1)
				parameter = 1;

			result = line0 + lineAxis * parameter;
		}


		return result;
	}

	public static Vector3 nearestPointInLine(ref Vector3 point, ref Vector3 line0, ref Vector3 line1)
	{
		Vector3 result = default(Vector3);

		Vector3 lineAxis = line1 - line0;
		if(lineAxis.x == 0 && lineAxis.y == 0 && lineAxis.z == 0)
		{
			result = line0;
		}
		else
		{
			float parameter = Vector3.Dot(point - line0, lineAxis) / Vector3.Dot(lineAxis, lineAxis);

			
			result = line0 + lineAxis * parameter;
		}


		return result;
	}

	/// <summary>
	/// When the point's projection falls outside the triangle, the nearest point is taken on the
	/// offending edges. Otherwise the point is projected onto the triangle's plane.
	/// </summary>
	public static Vector3 nearestPointInTriangle(ref Vector3 point, ref Vector3 triangle0, ref Vector3 triangle1, ref Vector3 triangle2)
	{
		Vector3 result = default(Vector3);

		// vector from p0 to p1
		Vector3 triangleEdge0 = triangle1 - triangle0;
		// vector from p0 to p2
		Vector3 triangleEdge1 = triangle2 - triangle0;

		// A zero-length edge makes the triangle degenerate, and it is handled as a segment.
		if((triangleEdge0.x == 0 && triangleEdge0.y == 0 && triangleEdge0.z == 0) ||
			(triangleEdge1.x == 0 && triangleEdge1.y == 0 && triangleEdge1.z == 0))
		{
			result = nearestPointInLineSegment(ref point, ref triangle1, ref triangle2);
		}
		else if(triangleEdge0 == triangleEdge1)
		{
			result = nearestPointInLineSegment(ref point, ref triangle0, ref triangle1);
		}
		else
		{
			// vertex of the closest point of the pi to the triangle's lines 
			Vector3 p_p0 = nearestPointInLine(ref triangle0, ref triangle1, ref triangle2);
			Vector3 p_p1 = nearestPointInLine(ref triangle1, ref triangle0, ref triangle2);
			Vector3 p_p2 = nearestPointInLine(ref triangle2, ref triangle0, ref triangle1);

			// dot product of the line to the vertex with the line to the nearest point to the oposite line
			// when the dot product is negative, angle is greater thant 90, so all v_pn must be positive 
			float v_p0 = Vector3.Dot(triangle0 - p_p0, point - p_p0);
			float v_p1 = Vector3.Dot(triangle1 - p_p1, point - p_p1);
			float v_p2 = Vector3.Dot(triangle2 - p_p2, point - p_p2);

			// is the nearest point somewhere in the triangle's body?
			bool nearestIsInBody = true;
			float minMagnitude = 0;
			if(v_p0 < 0)
			{
				Vector3 nearestPointP0 = nearestPointInLineSegment(ref point, ref triangle1, ref triangle2);
				float magn0 = (point - nearestPointP0).sqrMagnitude;
				if(nearestIsInBody || minMagnitude > magn0)
				{
					nearestIsInBody = false;
					minMagnitude = magn0;
					result = nearestPointP0;
				}
			}

			if(v_p1 < 0)
			{
				Vector3 nearestPointP1 = nearestPointInLineSegment(ref point, ref triangle0, ref triangle2);
				float magn1 = (point - nearestPointP1).sqrMagnitude;
				if(nearestIsInBody || minMagnitude > magn1)
				{
					nearestIsInBody = false;
					minMagnitude = magn1;
					result = nearestPointP1;
				}
			}

			if(v_p2 < 0)
			{
				Vector3 nearestPointP2 = nearestPointInLineSegment(ref point, ref triangle0, ref triangle1);
				float magn2 = (point - nearestPointP2).sqrMagnitude;
				if(nearestIsInBody || minMagnitude > magn2)
				{
					nearestIsInBody = false;
					minMagnitude = magn2;
					result = nearestPointP2;
				}
			}

			if(nearestIsInBody)
			{
				Vector3	lineAxisOfPointAndTriangle	= Vector3.Cross(triangleEdge0, triangleEdge1);
				Vector3	pointToTriangle	= point-triangle0;
				float	test	= Vector3.Dot(lineAxisOfPointAndTriangle, pointToTriangle)
					/ Vector3.Dot(lineAxisOfPointAndTriangle, lineAxisOfPointAndTriangle);
					
				result = point - lineAxisOfPointAndTriangle*test;
			}
		}

		return result;
	}
	////////////////////////////////////////////////////////////////////////

	public struct	Segment3
	{
		public	Vector3	P0;
		public	Vector3	P1;

		public	Vector3	Center;	// Center.
		public	Vector3	Direction;	// Unit-length direction vector.
		public	float	Extent;	// Extent (half the length) of segment.

		public Segment3(Vector3 p0, Vector3 p1)
		{
			P0	= p0;
			P1	= p1;
			Center = 0.5f*(P0+P1);
			Direction	= P1-P0;
			Extent	= 0.5f * Direction.magnitude;
			Direction.Normalize();
		}

		public	void	ComputeEndPoints()
		{
			P0	= Center - Extent*Direction;
			P1	= Center + Extent*Direction;
		}
		public Vector3 Line_Origin 
		{
			get
			{
				return Center;
			}
		}
		public Vector3 Line_Direction
		{
			get
			{
				return Direction;
			}
		}
	};



	private const	float	ZERO_TOLERANCE = 1e-06f;

	protected static Segment3	cur_segment_for_nearestSegment	= default(Segment3);
	protected static Vector3[]	cur_triangle_for_nearestSegment	= new Vector3[3];

	/// <summary>
	/// Squared distance between an infinite line and a segment, both given as centre, unit
	/// direction and extent. The returned parameters are signed offsets from each centre.
	/// </summary>
	private static float DistSquaredLine3Segment3(ref Segment3 mLine, ref Segment3 mSegment, out Vector3 mClosestPoint0, out Vector3 mClosestPoint1, out float mLineParameter, out float mSegmentParameter)
	{
		Vector3 kDiff = mLine.Center - mSegment.Center;
		float fA01 = -Vector3.Dot(mLine.Direction, mSegment.Direction);
		float fB0 = Vector3.Dot(kDiff, mLine.Direction);
		float fC = kDiff.sqrMagnitude;
		float fDet = Mathf.Abs(1.0f - fA01*fA01);
		float fB1, fS0, fS1, fSqrDist;
		if (fDet >= ZERO_TOLERANCE)
		{
			// line and segment are not parallel
			fB1 = -Vector3.Dot(kDiff, mSegment.Direction);
			fS1 = fA01*fB0 - fB1;
		
			float fExtDet = mSegment.Extent*fDet;
		
			if (fS1 >= -fExtDet)
			{
				if (fS1 <= fExtDet)
				{
					// two interior points are closest, one on line and one on segment
					float fInvDet = 1.0f/fDet;
					fS0 = (fA01*fB1 - fB0)* fInvDet;
					fS1 *= fInvDet;
					fSqrDist = fS0*(fS0 + fA01*fS1 + 2.0f*fB0)
					         + fS1*(fA01*fS0 + fS1 + 2.0f*fB1) + fC;
				}
				else
				{
					// end point e1 of segment and interior point of line are closest
					fS1 = mSegment.Extent;
					fS0 = -(fA01*fS1 + fB0);
					fSqrDist = -fS0*fS0 + fS1*(fS1 + 2.0f*fB1) + fC;
				}
			}
			else
			{
				// end point e0 of segment and interior point of line are closest
				fS1 = -mSegment.Extent;
				fS0 = -(fA01*fS1 + fB0);
				fSqrDist = -fS0*fS0 + fS1*(fS1 + 2.0f*fB1) + fC;
			}
		}
		else
		{
			// line and segment are parallel
			fS1 = 0.0f;
			fS0 = -fB0;
			fSqrDist = fB0*fS0 + fC;
		}
		
		mClosestPoint0 = mLine.Center + fS0*mLine.Direction;
		mClosestPoint1 = mSegment.Center + fS1*mSegment.Direction;
		mLineParameter = fS0;
		mSegmentParameter = fS1;
		// Rounding can push the expanded formula slightly below zero, so the result is clamped.
		if (fSqrDist < 0)
			fSqrDist = 0.0f;
		return fSqrDist;
	}

	private static float InvSqrt(float value)
	{
		if(value == 0.0f)
			return 0.0f;
		return 1.0f / Mathf.Sqrt(value);
	}
	/// <summary>
	/// Builds two unit vectors perpendicular to the unit vector w. The larger of x or y is used,
	/// which avoids normalizing a near-zero vector.
	/// </summary>
	private static void GenerateComplementBasis(  out Vector3   _u, out Vector3   _v, ref Vector3 w)
	{
		Vector3 u;
		Vector3 v;

		float invLength;

		if(Mathf.Abs(w.x) >= Mathf.Abs(w.y))
		{
			// W.x or W.z is the largest magnitude component, swap them
			invLength = InvSqrt(w.x*w.x + w.z*w.z);
			u.x = -w.z*invLength;
			u.y = 0.0f;
			u.z = +w.x*invLength;
			v.x = w.y*u.z;
			v.y = w.z*u.x - w.x*u.z;
			v.z = -w.y*u.x;
		}
		else
		{
			// W.y or W.z is the largest magnitude component, swap them
			invLength = InvSqrt(w.y*w.y + w.z*w.z);
			u.x = 0.0f;
			u.y = +w.z*invLength;
			u.z = -w.y*invLength;
			v.x = w.y*u.z - w.z*u.y;
			v.y = -w.x*u.z;
			v.z = w.x*u.y;
		}

		_u	= u;
		_v	= v;
	}


	private static float DistSquaredLine3Triangle3(ref Segment3 mLine, Vector3[]  mTriangle, out Vector3 mClosestPoint0, out Vector3 mClosestPoint1, out float mLineParameter)
	{
		// Compute edge d and normal of triangle.
		Vector3 edge0	= mTriangle[1] - mTriangle[0];
		Vector3	edge1	= mTriangle[2] - mTriangle[0];

		Vector3 normal	= Vector3.Cross(edge0, edge1);
		normal.Normalize();
		return DistSquaredLine3Triangle3(ref mLine, mTriangle, ref edge0, ref edge1, ref normal, out mClosestPoint0, out mClosestPoint1, out mLineParameter);
	}

	private static float DistSquaredLine3Triangle3(ref Segment3 mLine, Vector3[]  mTriangle, ref Vector3 edge0, ref Vector3 edge1, ref Vector3 normal, out Vector3 mClosestPoint0, out Vector3 mClosestPoint1, out float mLineParameter)
	{
		// Is the line and the plane that contains the triangle parallel?
		if (Mathf.Abs(Vector3.Dot(normal, mLine.Direction)) > ZERO_TOLERANCE)
		{
			// Find an orthogonal basis with d in the first basis direction.
			Vector3     diff	= mLine.Center - mTriangle[0];

			Vector3     u, v	;
			GenerateComplementBasis(out u, out v, ref mLine.Direction);

			// Solve a 2x2 linear system.
			float		a00	= Vector3.Dot(u, edge0);
			float		a01	= Vector3.Dot(u, edge1);
			float		a10	= Vector3.Dot(v, edge0);
			float		a11	= Vector3.Dot(v, edge1);
			float		b0	= Vector3.Dot(u, diff);
			float		b1	= Vector3.Dot(v, diff);
			float		det = 1.0f / (a00 * a11 - a01 * a10);
			float		r0 = (a11 * b0 - a01 * b1) * det;
			float		r1 = (a00 * b1 - a10 * b0) * det;

			// The line crosses the triangle when the barycentric weights r0 and r1 are both
			// non-negative and sum to at most 1, so the distance is 0.
			if(1.0f - r0 - r1 >= 0f && r0 >= 0 && r1 >= 0)
			{
				// Find the point of intersection
				float		d0	= Vector3.Dot(mLine.Direction, edge0);
				float		d1	= Vector3.Dot(mLine.Direction, edge1);
				float		d2	= Vector3.Dot(mLine.Direction, diff);

				mLineParameter = r0*d0+r1*d1-d2;
				mClosestPoint0 = mLine.Center + mLineParameter*mLine.Direction;
				mClosestPoint1 = mTriangle[0] + r0*edge0 + r1*edge1;

				return 0;
			}
		}

		{
			// Otherwise the nearest point lies on an edge. The edges are walked as (2,0), (0,1),
			// (1,2), and the closest one is kept.
			float		minSqrDist	= 1e10f;
			mClosestPoint0	= default(Vector3);
			mClosestPoint1	= default(Vector3);
			mLineParameter	= 0f;
			int ImaxJ = 2;
			for(int i = 0; i < 3; ImaxJ = i++)
			{
				// Construct the line containing the triangle edge.
				Segment3 mSegment = new Segment3();
				mSegment.Center = 0.5f * (mTriangle[ImaxJ] + mTriangle[i]);
				mSegment.Direction = mTriangle[i] - mTriangle[ImaxJ];
				mSegment.Extent = 0.5f * mSegment.Direction.magnitude;
				mSegment.Direction.Normalize();
				mSegment.ComputeEndPoints();

				Vector3 e0, e1;
				float lineParameter;
				float segmentParameter;
				float	sqrDist	= DistSquaredLine3Segment3(ref mLine, ref mSegment, out e0, out e1, out lineParameter, out segmentParameter);
				if(sqrDist < minSqrDist)
				{
					mClosestPoint0	= e0;
					mClosestPoint1	= e1;
					minSqrDist	= sqrDist;
					mLineParameter	= lineParameter;
				}

			}

			return minSqrDist;
		}
	}

	/// <summary>
	/// Works on the static segment and triangle fields, which must be filled in beforehand. That
	/// makes it unsafe to call from more than one thread. A parameter outside the segment's extent
	/// falls back to the nearer end point.
	/// </summary>
	protected	static Vector3 nearestSegment3Triangle3(ref Vector3 edge0, ref Vector3 edge1, ref Vector3 normal, out Vector3 mClosestPoint)
	{
		Vector3 closestPoint0;
		Vector3 closestPoint1;
		float lineParameter;

		DistSquaredLine3Triangle3(ref cur_segment_for_nearestSegment, cur_triangle_for_nearestSegment, ref edge0, ref edge1, ref normal, out closestPoint0, out closestPoint1, out lineParameter);
		if(lineParameter >= -cur_segment_for_nearestSegment.Extent)
		{
			if(lineParameter <= cur_segment_for_nearestSegment.Extent)
			{	// segment hit
				mClosestPoint	= closestPoint0;
				return	closestPoint1;
			}
			else
			{	// segment outside last endpoint
				mClosestPoint = cur_segment_for_nearestSegment.P1;
				return	nearestPointInTriangle(ref mClosestPoint, ref cur_triangle_for_nearestSegment[0], ref cur_triangle_for_nearestSegment[1], ref cur_triangle_for_nearestSegment[2]);
			}
		}
		else
		{	// segment outside first endpoint
			mClosestPoint = cur_segment_for_nearestSegment.P0;
			return	nearestPointInTriangle(ref mClosestPoint, ref cur_triangle_for_nearestSegment[0], ref cur_triangle_for_nearestSegment[1], ref cur_triangle_for_nearestSegment[2]);
		}
	}

	public static Vector3 nearestSegment3Triangle3_NO_STATIC_PARAMS(Segment3 segment, Vector3[] triangle, out Vector3 mClosestPoint)
	{
		// Compute edge d and normal of triangle.
		Vector3 edge0	= triangle[1] - triangle[0];
		Vector3 edge1	= triangle[2] - triangle[0];
		Vector3 normal	= Vector3.Cross(edge0, edge1).normalized;

		Vector3 closestPoint0;
		Vector3 closestPoint1;
		float lineParameter;
		DistSquaredLine3Triangle3(ref segment, triangle, ref edge0, ref edge1, ref normal, out closestPoint0, out closestPoint1, out lineParameter);

		if(lineParameter >= -segment.Extent)
		{
			if(lineParameter <= segment.Extent)
			{	// segment hit
				mClosestPoint	= closestPoint0;
				return	closestPoint1;
			}
			else
			{	// segment outside last endpoint
				mClosestPoint = segment.P1;
				return	nearestPointInTriangle(ref mClosestPoint, ref triangle[0], ref triangle[1], ref triangle[2]);
			}
		}
		else
		{	// segment outside first endpoint
			mClosestPoint = segment.P0;
			return	nearestPointInTriangle(ref mClosestPoint, ref triangle[0], ref triangle[1], ref triangle[2]);
		}




	}
//////////////////////////////////////////////////////////////////////////
	// shadow stuff

	private	Plane[]		makePlanes_frustum	= new Plane[6];
	private	bool[]		makePlanes_change	= new bool[6];
	private	List<Plane>	makePlanes_res		= new List<Plane>();

	private bool	PlanePlaneIntersection(out Vector3 linePoint, out Vector3 lineVec, Vector3 plane1Normal, Vector3 plane1Position, Vector3 plane2Normal, Vector3 plane2Position)
	{
		linePoint					= Vector3.zero;
		lineVec						= Vector3.zero;

		//We can get the direction of the line of intersection of the two planes by calculating the
		//cross product of the normals of the two planes. Note that this is just a direction and the line
		//is not fixed in space yet. We need a point for that to go with the line vector.
		lineVec	= Vector3.Cross(plane1Normal, plane2Normal);

		//Next is to calculate a point on the line to fix it's position in space. This is done by finding a vector from
		//the plane2 location, moving parallel to it's plane, and intersecting plane1. To prevent rounding
		//errors, this vector also has to be perpendicular to lineDirection. To get this vector, calculate
		//the cross product of the normal of plane2 and the lineDirection.  


		Vector3 ldir				= Vector3.Cross(plane2Normal, lineVec);

		float numerator				= Vector3.Dot(plane1Normal, ldir);

		//Prevent divide by zero and rounding errors by requiring about 5 degrees angle between the planes.
		float	EPS	= 0.006f;
		if(Mathf.Abs(numerator) > EPS)
		{
			Vector3 plane1ToPlane2Vec	= plane1Position - plane2Position;
			float t				= Vector3.Dot(plane1Normal, plane1ToPlane2Vec) / numerator;
			linePoint					= plane2Position + t * ldir;
			return true;
		}
		else
			return false;
	}

	/// <summary>
	/// Finds a point on each plane by casting from the origin along its normal, or along the
	/// reversed normal when the first cast misses, and then intersects the two planes. The returned
	/// direction is normalized only on success.
	/// </summary>
	private bool intersectPlanes(Plane plane0, Plane plane1, ref Ray line)
	{
		Ray	r0 = new Ray(Vector3.zero, plane0.normal);
		float	imp;
		if(!plane0.Raycast(r0, out imp))
		{
			r0	= new Ray(Vector3.zero, -plane0.normal);
			plane0.Raycast(r0, out imp);
		}
		Vector3 point0	= r0.GetPoint(imp);

		Ray	r1	= new Ray(Vector3.zero, plane1.normal);
		if(!plane1.Raycast(r1, out imp))
		{
			r1	= new Ray(Vector3.zero, -plane1.normal);
			plane1.Raycast(r1, out imp);
		}
		Vector3 point1	= r1.GetPoint(imp);

		Vector3 lp, lv;
		bool res	= PlanePlaneIntersection(out lp, out lv, plane0.normal, point0, plane1.normal, point1);
		if(res)
			lv.Normalize();
		line	= new Ray(lp, lv);
		return res;
	}
	
	/// <summary>
	/// Builds culling planes for shadow casters. Frustum planes facing the sun are kept. Each plane
	/// facing away from the sun is replaced with planes through its intersection line with each
	/// kept neighbour, extruded along the sun direction, so objects outside the view that cast into
	/// it are not culled. The far plane is first pulled in to shadowDistance.
	/// </summary>
	protected Plane[]	makePlanesForShadows(Plane[] frustumPlanes, float minDistance, float shadowDistance, Vector3 camPos, Vector3 fromSun)
	{
		// The planes are built in reused member lists, so this method is not safe to call from
		// more than one thread at a time. Only the returned array is new.
		List<Plane>	resultPlanes	= makePlanes_res;
		resultPlanes.Clear();

		Plane[]	planes	= makePlanes_frustum;
		// Reorders Unity's GeometryUtility frustum order (left, right, bottom, top, near, far) so
		// that plane i and plane (i+3)%6 are opposite faces. The loop below skips that opposite
		// pairing.
		planes[0]	= frustumPlanes[4];	// for far plane
		planes[1]	= frustumPlanes[3];	// for left plane
		planes[2]	= frustumPlanes[1];	// for right plane
		planes[3]	= frustumPlanes[5];	// for father plane
		planes[4]	= frustumPlanes[2];	// for top plane
		planes[5]	= frustumPlanes[0];	// for bottom plane ?

		Ray			cameraRay	= new Ray(camPos, planes[0].normal);
		Vector3		e	= cameraRay.GetPoint(shadowDistance);
		Vector3		m	= cameraRay.GetPoint((minDistance + shadowDistance)*0.5f);

		Plane	par	= new Plane(planes[3].normal, e);
		// far
		planes[3]	= par;

		bool[]	change	= makePlanes_change;

		for(int i = 0; i < 6; i++)
		{
			float	mm	= Vector3.Dot(planes[i].normal, fromSun);
			// A plane counts as facing the sun only when the dot with fromSun exceeds the
			// tolerance, so planes parallel to the light are kept unchanged.
			change[i]	= (mm > ZERO_TOLERANCE);
			if(!change[i])
				resultPlanes.Add(planes[i]);
		}


// planes with same i and (i+3)%6 have to be changed



		for(int i = 0; i < 6; i++)
		{
			if(change[i])
			{
				int	otherSide	= (i+3)%6;
				for(int j = 0; j < 6; j++)
				if(j != i)
				if(j != otherSide)
				if(!change[j])
				{
					Ray	line	= default(Ray);
					if(intersectPlanes(planes[i], planes[j], ref line))
					if(Mathf.Abs(Vector3.Dot(line.direction, fromSun))< 1 - 1e-6f)
					{
						Plane	np	= new Plane(line.origin, line.GetPoint(1), line.origin+fromSun);

						if(Mathf.Abs(Vector3.Dot(np.normal, planes[j].normal))<1-1e-6f)
						{
							// The new plane is flipped when needed, so that the point midway
							// between minDistance and shadowDistance along the view lies on its
							// positive side.
							if(!np.GetSide(m))
								np	= new Plane(-np.normal, -np.distance);
							resultPlanes.Add(np);
						}
					}
				}
			}

		}



		return	resultPlanes.ToArray();
	}


	public bool NearestPointInTrianglesCollected(Vector3 center, float r, float h, out Vector3 nearest, out Obj nearestObject)
	{
		// Treats the query as a capsule of radius r and height h. Its axis end points sit dv above
		// and below the centre, and dv is clamped at 0 when the capsule is shorter than a sphere.
		float dv = (h * 0.5f) - r;
		if (dv < 0)
			dv = 0;

		var pUp = new Vector3(center.x, center.y + dv, center.z);
		var pDown = new Vector3(center.x, center.y - dv, center.z);

		if(Clipping && IsSectionClipping)
		{
			if(IsClippingCube)
			{
				List<Plane>	clippingPlanes	= clippingBoxPlanes;
				for(int i = 0,cnt = clippingPlanes.Count; i < cnt; i++)
				{
					Plane	pl	= clippingPlanes[i];
					float distance2Up = Vector3.Dot(pl.normal, pUp) + pl.distance;
					float distance2Down = Vector3.Dot(pl.normal, pDown) + pl.distance;
					// Any clipping plane within r of either end point makes the query report no
					// result.
					if (distance2Up > -r || distance2Down > -r)
					{
						nearest = default(Vector3);
						nearestObject = null;
						return false;
					}
				}
			}
			else
			{
				Plane pl	= ClippingPlane;
				float distance2Up = Vector3.Dot(pl.normal, pUp) + pl.distance;
				float distance2Down = Vector3.Dot(pl.normal, pDown) + pl.distance;
				if (distance2Up > -r || distance2Down > -r)
				{
					nearest = default(Vector3);
					nearestObject = null;
					return false;
				}
			}
		}
		return nearestPointInTrianglesCollected(pUp, pDown, r, out nearest, out nearestObject);
	}

	protected virtual bool nearestPointInTrianglesCollected(Vector3 cUp, Vector3 cDown, float r, out Vector3 nearest, out Obj nearestObject)
	{
		nearest = default(Vector3);
		nearestObject = null;
		return false;
	}

	public bool RaycastCollected(Ray ray, out RaycastHitObj hit, float distance)
	{
		if(Clipping && IsSectionClipping)
		{
			// first - check the new ray
			if(IsClippingCube)
			{
				List<Plane>	clippingPlanes	= clippingBoxPlanes;
				// The ray is clipped against all six box planes in turn, with each clip shortening
				// the segment. Any plane reporting EMPTY ends the cast.
				Vector3	reach_from	= ray.origin;
				Vector3	reach_end	= ray.GetPoint(distance);
				
				bool found = false;

				for(int i = 0,cnt = clippingPlanes.Count; i < cnt; i++)
				{
					Plane	pl	= clippingPlanes[i];
					Vector3	p0, p1;
					ClippingSegmentPlaneType	cspt	= clippingSegmentPlane(reach_from, reach_end, pl, out p0, out p1);
					switch(cspt)
					{
					case ClippingSegmentPlaneType.NO_CLIP:	break;
					case ClippingSegmentPlaneType.EMPTY:	hit	= default(RaycastHitObj); return false;	// no ray after clipping
					case ClippingSegmentPlaneType.SEGMENT:	found = true; reach_from	= p0; reach_end	= p1; break; // aha, intersection with plane
					}
				}

				if(!found)
					return raycastCollected(ray, out hit, distance);

				// reach_from and reach_end has a new ray
				Vector3 direction	= reach_end - reach_from;
				float	newDistance	= direction.magnitude;
				direction.Normalize();
								
				Ray		clippedRay	= new Ray(reach_from, direction);
				if(raycastCollected(clippedRay, out hit, newDistance))
				{ // if item found, set correct distance
					// The hit distance is recomputed from the original origin, so callers see
					// distances along the unclipped ray.
					Vector3	newDirection	= hit.point - ray.origin;
					hit.distance	= newDirection.magnitude;
					return true;
				}

				return false;
			}
			else
			{
				Vector3	s0	= ray.origin;
				Vector3	s1	= ray.GetPoint(distance);
				Vector3	p0, p1;
				ClippingSegmentPlaneType	cspt	= clippingSegmentPlane(s0, s1, ClippingPlane, out p0, out p1);
				switch(cspt)
				{
				case ClippingSegmentPlaneType.NO_CLIP:	return raycastCollected(ray, out hit, distance);
				case ClippingSegmentPlaneType.EMPTY:	hit	= default(RaycastHitObj); return false;
				case ClippingSegmentPlaneType.SEGMENT:	break;
				}

				Vector3	direction	= p1 - p0;
				float	newDistance	= direction.magnitude;
				direction.Normalize();
								
				Ray		clippedRay	= new Ray(p0, direction);
				if(raycastCollected(clippedRay, out hit, newDistance))
				{ // if item found, set correct distance
					Vector3	newDirection	= hit.point - ray.origin;
					hit.distance	= newDirection.magnitude;
					return true;
				}

				return false;
			}
		}
		else
			return raycastCollected(ray, out hit, distance);
	}

	protected virtual bool raycastCollected(Ray ray, out RaycastHitObj hit, float distance)
	{
		hit = default(RaycastHitObj);
		return false;
	}

	//////////////////////////////////////////////////////////////////////////
	// camera and sun

	private	Transform	_cameraTransform;
	private	const	string	sunName	= "Sun";

	protected Camera	getMainCamera()
	{
		return UnityHelpers.Camera3d;
	}

	protected Transform	cameraTransform
	{
		get
		{
			if(_cameraTransform != null)
				return _cameraTransform;
			_cameraTransform	= UnityHelpers.Camera3d != null ? UnityHelpers.Camera3d.transform : null;
			return _cameraTransform;
		}
	}

	protected Light	Sun
	{
		get
		{
			GameObject	sun	= GameObject.Find(sunName);
			if(sun == null)
			{
				sun	= new GameObject(sunName, typeof(Light));
				sun.transform.parent	= Scene.vimRoot.transform;
			}
			return sun.GetComponent<Light>();
		}
	}

	public virtual System.Collections.Generic.List<vim.LevelDef> Levels	{ get { return	null; } }
	public virtual System.Collections.Generic.List<vim.GridDef> Grids	{ get { return	null; } }

	////////////////////////////////////////////////////////////////////////////////
	// phases

	public virtual bool		IsExistPhases	{ get { return false; } }

	public virtual int		PhasesCount		{ get { return 0; } }
	public virtual int		PhaseIndex(string phaseName) { return -1; }
	public virtual string	PhaseName(int phaseIndex) { return null; }

	public virtual bool IsExistRooms { get { return false; } }


	////////////////////////////////////////////////////////////////////////////////
	// cyclic lists

	protected class CycleList<T>
	{
		private	T[]		array;
		private	int		first;
		private	int		count;

		public CycleList()
		{
			array	= new T[16];
		}

		public CycleList(int capacity)
		{
			array	= new T[capacity];
		}

		/// <summary>
		/// Dequeues, skipping null-equal slots left behind by Remove. Count includes those slots
		/// until they reach the front.
		/// </summary>
		public T	First()
		{
			while(count > 0)
			{
				T	item	= array[first];
				array[first]	= default(T);
				first	= (first + 1) % array.Length;
				count--;
				if(!object.Equals(item, default(T)))
					return item;
			}
			return default(T);
		}

		public T	Peek()
		{
			while(count > 0)
			{
				T	item	= array[first];
				if(!object.Equals(item, default(T)))
					return item;
				first	= (first + 1) % array.Length;
				count--;
			}
			return default(T);
		}

		public T	Peek(int indx)
		{
			if(indx < 0 || indx >= count)
				return default(T);
			indx	= (first + indx) % array.Length;
			return array[indx];
		}

		public void	AddFirst(T item)
		{
			if(count >= array.Length)
				expand();
			count++;
			first--;
			if(first < 0)
				first	= array.Length - 1;
			array[first]	= item;
		}

		public void	AddLast(T item)
		{
			if(count >= array.Length)
				expand();
			count++;
			int	indx	= (first + count - 1) % array.Length;
			array[indx]	= item;
		}

		public bool	Contains(T item)
		{
			for(int i = 0; i < count; i++)
			{
				int	indx	= (first + i) % array.Length;
				if(object.Equals(item, array[indx]))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Remove only clears the slot and leaves count unchanged; First and Peek skip the holes
		/// later.
		/// </summary>
		public void	Remove(T item)
		{
			for(int i = 0; i < count; i++)
			{
				int	indx	= (first + i) % array.Length;
				if(object.Equals(item, array[indx]))
					array[indx]	= default(T);
			}
		}

		public int	Count	{ get { return count; } }

		public void	Clear()
		{
			first	= 0;
			count	= 0;
		}

		/// <summary>
		/// Doubles the capacity and moves the live items to the front in order.
		/// </summary>
		private void	expand()
		{
			T[]	newArray	= new T[array.Length * 2];
			for(int i = 0; i < count; i++)
			{
				int	indx	= (first + i) % array.Length;
				newArray[i]	= array[indx];
			}
			array	= newArray;
			first	= 0;
		}
	}

	protected class CycleListStruct<T>
	{
		private	T[]		array;
		private	int		first;
		private	int		count;

		public CycleListStruct()
		{
			array	= new T[16];
		}

		public CycleListStruct(int capacity)
		{
			array	= new T[capacity];
		}

		public T	First()
		{
			if(count > 0)
			{
				T	item	= array[first];
				first	= (first + 1) % array.Length;
				count--;
				return item;
			}
			return default(T);
		}

		public T	Peek()
		{
			if(count > 0)
				return array[first];
			return default(T);
		}

		public void	AddFirst(T item)
		{
			if(count >= array.Length)
				expand();
			count++;
			first--;
			if(first < 0)
				first	= array.Length - 1;
			array[first]	= item;
		}

		public void	AddLast(T item)
		{
			if(count >= array.Length)
				expand();
			count++;
			int	indx	= (first + count - 1) % array.Length;
			array[indx]	= item;
		}

		public int	Count	{ get { return count; } }

		public void	Clear()
		{
			first	= 0;
			count	= 0;
		}

		private void	expand()
		{
			T[]	newArray	= new T[array.Length * 2];
			for(int i = 0; i < count; i++)
			{
				int	indx	= (first + i) % array.Length;
				newArray[i]	= array[indx];
			}
			array	= newArray;
			first	= 0;
		}
	}

	////////////////////////////////////////////////////////////////////////////////
	// hash map with insertion ordered list of entries

	protected class HashMapExt : ICloneable
	{
		private	Entry[]	table;
		private	int		count;
		private	int		threshold;
		private	float	_loadFactor;
		private	int		modCount;
		private	static	int	_entryHash;
		private	Entry	head;
		private	Entry	tail;
		private	int		nextEntryLock;
		private	Entry	freeEntryList;

		public HashMapExt(int initialCapacity, float loadFactor)
		{
			if(initialCapacity < 0)
				throw new ArgumentException("Illegal Initial Capacity: " + initialCapacity);
			if(loadFactor <= 0f)
				throw new ArgumentException("Illegal Load factor: " + loadFactor);
			if(initialCapacity == 0)
				initialCapacity	= 1;
			_loadFactor	= loadFactor;
			table	= new Entry[initialCapacity];
			threshold	= (int)(initialCapacity * loadFactor);
			// Each map's head gets a unique hash from the static counter; GetHashCode returns the
			// head's hash, since Equals compares by reference.
			head	= allocEntry(_entryHash++, null, null, null);
			tail	= allocEntry(0, null, null, null);
			head.lNext	= tail;
			tail.lPrev	= head;
		}

		public HashMapExt(int initialCapacity) : this(initialCapacity, 0.75f)
		{
		}

		public HashMapExt() : this(101, 0.75f)
		{
		}

		public HashMapExt(IDictionary t) : this(Math.Max(2 * t.Count, 11), 0.75f)
		{
			putAll(t);
		}

		public int	size()
		{
			return count;
		}

		public bool	isEmpty()
		{
			return count == 0;
		}

		public override int GetHashCode()
		{
			return head.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			return (object)this == obj;
		}

		public IEntry	nextEntry(IEntry entry)
		{
			if(count == 0)
				return null;
			Entry	e	= (Entry)entry;
			if(e == null)
			{
				nextEntryLock	= modCount;
				e	= head.lNext;
			}
			else
			{
				// Changing the map during an iteration started with null makes the next step
				// throw.
				if(modCount != nextEntryLock)
					throw new Exception();
				e	= e.lNext;
			}
			if(e == tail)
				return null;
			return e;
		}

		public IEntry	nextEntryNoCheck(IEntry entry)
		{
			if(count == 0)
				return null;
			Entry	e	= (Entry)entry;
			if(e == null)
				e	= head.lNext;
			else
				e	= e.lNext;
			if(e == tail)
				return null;
			return e;
		}

		public IEntry	getOldEntry()
		{
			if(count == 0)
				return null;
			return tail.lPrev;
		}

		public IEntry	getEntry(object key)
		{
			if(key != null)
			{
				Entry[]	tab	= table;
				int		hash	= key.GetHashCode();
				int		index	= (hash & 0x7FFFFFFF) % tab.Length;
				for(Entry e = tab[index]; e != null; e = e.next)
					if(e.hash == hash && key.Equals(e.key))
						return e;
			}
			else
			{
				// A null key is not hashed. It is found by scanning the ordered list.
				for(Entry e = head.lNext; e != tail; e = e.lNext)
					if(e.key == null)
						return e;
			}
			return null;
		}

		public bool	containsValue(object value)
		{
			Entry	e	= head.lNext;
			if(value == null)
			{
				for(; e != tail; e = e.lNext)
					if(e.value == null)
						return true;
			}
			else
			{
				for(; e != tail; e = e.lNext)
					if(value.Equals(e.value))
						return true;
			}
			return false;
		}

		public bool	containsKey(object key)
		{
			if(key != null)
			{
				Entry[]	tab	= table;
				int		hash	= key.GetHashCode();
				int		index	= (hash & 0x7FFFFFFF) % tab.Length;
				for(Entry e = tab[index]; e != null; e = e.next)
					if(e.hash == hash && key.Equals(e.key))
						return true;
			}
			else
			{
				for(Entry e = head.lNext; e != tail; e = e.lNext)
					if(e.key == null)
						return true;
			}
			return false;
		}

		public object	get(object key)
		{
			if(key != null)
			{
				Entry[]	tab	= table;
				int		hash	= key.GetHashCode();
				int		index	= (hash & 0x7FFFFFFF) % tab.Length;
				for(Entry e = tab[index]; e != null; e = e.next)
					if(e.hash == hash && key.Equals(e.key))
						return e.value;
			}
			else
			{
				for(Entry e = head.lNext; e != tail; e = e.lNext)
					if(e.key == null)
						return e.value;
			}
			return null;
		}

		private void	rehash()
		{
			int		newCapacity	= table.Length * 2 + 1;
			Entry[]	newTable	= new Entry[newCapacity];
			modCount++;
			threshold	= (int)(newCapacity * _loadFactor);
			table	= newTable;
			for(Entry e = head.lNext; e != tail; e = e.lNext)
			{
				int	index	= (e.hash & 0x7FFFFFFF) % newCapacity;
				e.next	= newTable[index];
				newTable[index]	= e;
			}
		}

		public object	put(object key, object value)
		{
			Entry[]	tab	= table;
			int		hash	= 0;
			int		index	= 0;
			if(key != null)
			{
				hash	= key.GetHashCode();
				index	= (hash & 0x7FFFFFFF) % tab.Length;
				for(Entry e = tab[index]; e != null; e = e.next)
				{
					if(e.hash == hash && key.Equals(e.key))
					{
						object	old	= e.value;
						e.value	= value;
						return old;
					}
				}
			}
			else
			{
				for(Entry e = head.lNext; e != tail; e = e.lNext)
				{
					if(e.key == null)
					{
						object	old	= e.value;
						e.value	= value;
						return old;
					}
				}
			}

			modCount++;
			if(count >= threshold)
			{
				rehash();
				tab	= table;
				index	= (hash & 0x7FFFFFFF) % tab.Length;
			}

			// New entries go at the front of the ordered list, so getOldEntry (tail.lPrev) returns
			// the oldest one.
			Entry	entry	= allocEntry(hash, key, value, tab[index]);
			entry.lPrev	= head;
			entry.lNext	= head.lNext;
			entry.lNext.lPrev	= entry;
			head.lNext	= entry;
			tab[index]	= entry;
			count++;
			return null;
		}

		public object	remove(object key)
		{
			Entry[]	tab	= table;
			if(key != null)
			{
				int		hash	= key.GetHashCode();
				int		index	= (hash & 0x7FFFFFFF) % tab.Length;
				Entry	prev	= null;
				for(Entry e = tab[index]; e != null; e = e.next)
				{
					if(e.hash == hash && key.Equals(e.key))
					{
						modCount++;
						if(prev != null)
							prev.next	= e.next;
						else
							tab[index]	= e.next;
						count--;
						object	old	= e.value;
						freeEntry(e);
						return old;
					}
					prev	= e;
				}
			}
			else
			{
				Entry	prev	= null;
				// A null key is stored in the bucket at index 0, since put uses hash 0.
				for(Entry e = tab[0]; e != null; e = e.next)
				{
					if(e.key == null)
					{
						modCount++;
						if(prev != null)
							prev.next	= e.next;
						else
							tab[0]	= e.next;
						count--;
						object	old	= e.value;
						freeEntry(e);
						return old;
					}
					prev	= e;
				}
			}
			return null;
		}

		public void	putAll(IDictionary t)
		{
			foreach(DictionaryEntry entry in t)
				put(entry.Key, entry.Value);
		}

		public void	putAll(HashMapExt t)
		{
			for(IEntry e = t.nextEntry(null); e != null; e = t.nextEntry(e))
				put(e.getKey(), e.getValue());
		}

		public void	clear()
		{
			if(count == 0)
				return;
			modCount++;
			Entry	e	= head.lNext;
			while(e != tail)
			{
				Entry	current	= e;
				e	= current.lNext;
				freeEntry(current);
			}
			Entry[]	tab	= table;
			for(int i = tab.Length - 1; i >= 0; i--)
				tab[i]	= null;
			count	= 0;
		}

		public object	Clone()
		{
			try
			{
				HashMapExt	clone	= (HashMapExt)MemberwiseClone();
				clone.table	= new Entry[table.Length];
				clone.freeEntryList	= null;
				clone.head	= clone.allocEntry(_entryHash++, null, null, null);
				clone.tail	= clone.allocEntry(0, null, null, null);
				clone.head.lNext	= clone.tail;
				clone.tail.lPrev	= clone.head;
				// The bucket chains are deep-copied. The ordered list is rebuilt in bucket order,
				// so insertion order is not kept in the copy.
				for(int i = table.Length; i-- > 0; )
				{
					clone.table[i]	= table[i] != null ? (Entry)table[i].Clone() : null;
					for(Entry e = clone.table[i]; e != null; e = e.next)
					{
						e.lPrev	= clone.head;
						e.lNext	= clone.head.lNext;
						e.lNext.lPrev	= e;
						clone.head.lNext	= e;
					}
				}
				clone.modCount	= 0;
				return clone;
			}
			catch
			{
				throw new ApplicationException();
			}
		}

		private Entry	allocEntry(int hash, object key, object value, Entry next)
		{
			if(freeEntryList == null)
				return new Entry(hash, key, value, next);
			Entry	entry	= freeEntryList;
			freeEntryList	= freeEntryList.next;
			entry.hash	= hash;
			entry.key	= key;
			entry.value	= value;
			entry.next	= next;
			return entry;
		}

		private void	freeEntry(Entry entry)
		{
			// The entry is unlinked from the ordered list here. The caller must already have
			// removed it from its bucket chain.
			entry.key	= null;
			entry.value	= null;
			entry.next	= freeEntryList;
			freeEntryList	= entry;
			entry.lPrev.lNext	= entry.lNext;
			entry.lNext.lPrev	= entry.lPrev;
			entry.lPrev	= null;
			entry.lNext	= null;
		}

		public virtual void	freeCachedMem()
		{
			while(freeEntryList != null)
			{
				Entry	entry	= freeEntryList;
				freeEntryList	= entry.next;
				entry.key	= null;
				entry.value	= null;
				entry.next	= null;
				entry.lPrev	= null;
				entry.lNext	= null;
			}
		}

		public virtual int	capacity()
		{
			return table.Length;
		}

		public virtual float	loadFactor()
		{
			return _loadFactor;
		}

		private class Entry : IEntry, ICloneable
		{
			public	int		hash;
			public	object	key;
			public	object	value;
			public	Entry	next;
			public	Entry	lNext;
			public	Entry	lPrev;

			public Entry(int hash, object key, object value, Entry next)
			{
				this.hash	= hash;
				this.key	= key;
				this.value	= value;
				this.next	= next;
			}

			public object	Clone()
			{
				return new Entry(hash, key, value, next == null ? null : (Entry)next.Clone());
			}

			public virtual object	getKey()
			{
				return key;
			}

			public virtual object	getValue()
			{
				return value;
			}

			public virtual object	setValue(object value)
			{
				object	old	= this.value;
				this.value	= value;
				return old;
			}

			public override bool Equals(object o)
			{
				if(!(o is IEntry))
					return false;
				IEntry	e	= (IEntry)o;
				if(key == null ? e.getKey() == null : key.Equals(e.getKey()))
				{
					if(value != null)
						return value.Equals(e.getValue());
					return e.getValue() == null;
				}
				return false;
			}

			public override int GetHashCode()
			{
				return hash ^ (value == null ? 0 : value.GetHashCode());
			}

			public override string ToString()
			{
				return key.ToString() + "=" + value.ToString();
			}
		}

		public interface IEntry
		{
			object	getKey();
			object	getValue();
			object	setValue(object value);
			bool	Equals(object o);
			int		GetHashCode();
		}
	}

	////////////////////////////////////////////////////////////////////////////////
	// quantized bounding volume hierarchy

	public class QuantizedBvh
	{
		internal	Vector3	m_bvhAabbMin;
		internal	Vector3	m_bvhAabbMax;
		internal	Vector3	m_bvhQuantization;
		internal	Vector3	m_bvhQuantizationInv;
		internal	int		m_curNodeIndex;
		internal	Node[]	m_quantizedContiguousNodes;
		public		int		stackMaxCount;
		public		Node[]	quantizedLeafNodes;

		private	uint[]		_walk_sign		= new uint[3];
		private	Vector3[]	_walk_bounds	= new Vector3[2];
		public	bool		useExNode		= true;

		public void	reportNodex(NodeCallback nodeCallback)
		{
			walkStacklessQuantizedTree(nodeCallback, 0, m_curNodeIndex);
		}

		/// <summary>
		/// Visits every node in storage order without any test and reports each triangle of each
		/// leaf. For ex leaves the callback gets the head node's index and the node itself for
		/// every triangle it packs.
		/// </summary>
		private void	walkStacklessQuantizedTree(NodeCallback nodeCallback, int startNodeIndex, int endNodeIndex)
		{
			int	curIndex	= startNodeIndex;
			while(curIndex < endNodeIndex)
			{
				Node	node	= m_quantizedContiguousNodes[curIndex];
				bool	isLeaf	= node.isLeafNode();
				bool	isEx	= isLeaf && node.isExNode();
				if(isLeaf)
				{
					if(isEx)
					{
						int	part, triangleIndex, exTriangles;
						node.getInfo(out part, out triangleIndex, out exTriangles);
						nodeCallback(curIndex, ref node, part, triangleIndex);
						Node	exNode	= m_quantizedContiguousNodes[curIndex + 1];
						for(int i = 0; i < exTriangles; i++)
							nodeCallback(curIndex, ref node, part, exNode.getExTriangleIndex(i));
					}
					else
						nodeCallback(curIndex, ref node, node.getPartId(), node.getTriangleIndex());
				}
				curIndex++;
				if(isEx)
					curIndex++;
			}
		}

		public void	reportAabbOverlappingNodex(NodeOverlapCallback nodeCallback, Vector3 aabbMin, Vector3 aabbMax)
		{
			// The query is clipped to the tree bounds before quantizing, so the ushort casts in
			// quantize cannot wrap. A box fully outside the tree returns with no callback.
			aabbMin	= Extension.max(aabbMin, ref m_bvhAabbMin);
			aabbMax	= Extension.min(aabbMax, ref m_bvhAabbMax);
			if(aabbMin.x > aabbMax.x || aabbMin.y > aabbMax.y || aabbMin.z > aabbMax.z)
				return;

			AabbV	quantizedQueryAabbMin	= new AabbV();
			AabbV	quantizedQueryAabbMax	= new AabbV();
			quantize(ref quantizedQueryAabbMin, ref aabbMin, false);
			quantize(ref quantizedQueryAabbMax, ref aabbMax, true);
			walkStacklessQuantizedTree(nodeCallback, ref quantizedQueryAabbMin, ref quantizedQueryAabbMax, 0, m_curNodeIndex);
		}

		private void	walkStacklessQuantizedTree(NodeOverlapCallback nodeCallback, ref AabbV quantizedQueryAabbMin, ref AabbV quantizedQueryAabbMax, int startNodeIndex, int endNodeIndex)
		{
			int	curIndex	= startNodeIndex;
			while(curIndex < endNodeIndex)
			{
				Node	node	= m_quantizedContiguousNodes[curIndex];
				bool	overlap	= testQuantizedAabbAgainstQuantizedAabb(ref quantizedQueryAabbMin, ref quantizedQueryAabbMax, ref node.aabbMin, ref node.aabbMax);
				bool	isLeaf	= node.isLeafNode();
				bool	isEx	= isLeaf && node.isExNode();
				if(isLeaf && overlap)
				{
					if(isEx)
					{
						int	part, triangleIndex, exTriangles;
						node.getInfo(out part, out triangleIndex, out exTriangles);
						nodeCallback(part, triangleIndex);
						Node	exNode	= m_quantizedContiguousNodes[curIndex + 1];
						for(int i = 0; i < exTriangles; i++)
							nodeCallback(part, exNode.getExTriangleIndex(i));
					}
					else
						nodeCallback(node.getPartId(), node.getTriangleIndex());
				}
				// Leaves, and internal nodes whose box overlaps, step to the next slot, which is
				// the first child in depth-first order. A rejected internal node jumps past its
				// whole subtree. An ex leaf also skips its companion node.
				if(overlap || isLeaf)
				{
					curIndex++;
					if(isEx)
						curIndex++;
				}
				else
					curIndex	+= node.getEscapeIndex();
			}
		}

		public void	reportBoxCastOverlappingNodex(NodeOverlapCallback nodeCallback, Vector3 raySource, Vector3 rayTarget)
		{
			walkStacklessQuantizedTreeAgainstRay(nodeCallback, ref raySource, ref rayTarget, 0, m_curNodeIndex);
		}

		private void	walkStacklessQuantizedTreeAgainstRay(NodeOverlapCallback nodeCallback, ref Vector3 raySource, ref Vector3 rayTarget, int startNodeIndex, int endNodeIndex)
		{
			// The direction is normalized before lambdaMax is taken, so lambdaMax is the segment
			// length and the ray-box test works in world distance.
			Vector3	rayDirectionInverse	= rayTarget - raySource;
			rayDirectionInverse.Normalize();
			float	lambdaMax	= Vector3.Dot(rayDirectionInverse, rayTarget - raySource);
			// A zero component gets a huge inverse in place of infinity, which keeps the slab
			// products finite for boxes the ray runs parallel to.
			rayDirectionInverse.x	= rayDirectionInverse.x == 0f ? 1e18f : 1f / rayDirectionInverse.x;
			rayDirectionInverse.y	= rayDirectionInverse.y == 0f ? 1e18f : 1f / rayDirectionInverse.y;
			rayDirectionInverse.z	= rayDirectionInverse.z == 0f ? 1e18f : 1f / rayDirectionInverse.z;
			_walk_sign[0]	= rayDirectionInverse.x < 0f ? 1u : 0u;
			_walk_sign[1]	= rayDirectionInverse.y < 0f ? 1u : 0u;
			_walk_sign[2]	= rayDirectionInverse.z < 0f ? 1u : 0u;

			Vector3	rayAabbMin	= raySource;
			Vector3	rayAabbMax	= raySource;
			rayAabbMin	= Extension.min(rayAabbMin, ref rayTarget);
			rayAabbMax	= Extension.max(rayAabbMax, ref rayTarget);
			rayAabbMin	= Extension.max(rayAabbMin, ref m_bvhAabbMin);
			rayAabbMax	= Extension.min(rayAabbMax, ref m_bvhAabbMax);
			if(rayAabbMin.x > rayAabbMax.x || rayAabbMin.y > rayAabbMax.y || rayAabbMin.z > rayAabbMax.z)
				return;

			AabbV	quantizedQueryAabbMin	= new AabbV();
			AabbV	quantizedQueryAabbMax	= new AabbV();
			quantize(ref quantizedQueryAabbMin, ref rayAabbMin, false);
			quantize(ref quantizedQueryAabbMax, ref rayAabbMax, true);

			int	curIndex	= startNodeIndex;
			while(curIndex < endNodeIndex)
			{
				Node	node	= m_quantizedContiguousNodes[curIndex];
				float	param	= 1f;
				bool	rayBoxOverlap	= false;
				bool	boxBoxOverlap	= testQuantizedAabbAgainstQuantizedAabb(ref quantizedQueryAabbMin, ref quantizedQueryAabbMax, ref node.aabbMin, ref node.aabbMax);
				bool	isLeaf	= node.isLeafNode();
				bool	isEx	= isLeaf && node.isExNode();
				// The cheap quantized box-against-segment-bounds test runs first; the float slab
				// test against the unquantized box runs only when that passes.
				if(boxBoxOverlap)
				{
					_walk_bounds[0]	= unQuantize(ref node.aabbMin);
					_walk_bounds[1]	= unQuantize(ref node.aabbMax);
					rayBoxOverlap	= rayAabb2(ref raySource, ref rayDirectionInverse, _walk_sign, _walk_bounds, ref param, 0f, lambdaMax);
				}
				if(isLeaf && rayBoxOverlap)
				{
					if(isEx)
					{
						int	part, triangleIndex, exTriangles;
						node.getInfo(out part, out triangleIndex, out exTriangles);
						nodeCallback(part, triangleIndex);
						Node	exNode	= m_quantizedContiguousNodes[curIndex + 1];
						for(int i = 0; i < exTriangles; i++)
							nodeCallback(part, exNode.getExTriangleIndex(i));
					}
					else
						nodeCallback(node.getPartId(), node.getTriangleIndex());
				}
				if(rayBoxOverlap || isLeaf)
				{
					curIndex++;
					if(isEx)
						curIndex++;
				}
				else
					curIndex	+= node.getEscapeIndex();
			}
		}

		/// <summary>
		/// Slab test: raySign picks which of the two bounds is entered first on each axis. The ray
		/// hits the box when the entry/exit intervals on all three axes overlap and fall within
		/// [lambda_min, lambda_max]. tmin returns the entry distance.
		/// </summary>
		private bool	rayAabb2(ref Vector3 rayFrom, ref Vector3 rayInvDirection, uint[] raySign, Vector3[] bounds, ref float tmin, float lambda_min, float lambda_max)
		{
			tmin	= (bounds[(int)raySign[0]].x - rayFrom.x) * rayInvDirection.x;
			float	tmax	= (bounds[1 - (int)raySign[0]].x - rayFrom.x) * rayInvDirection.x;
			float	tymin	= (bounds[(int)raySign[1]].y - rayFrom.y) * rayInvDirection.y;
			float	tymax	= (bounds[1 - (int)raySign[1]].y - rayFrom.y) * rayInvDirection.y;
			if(tmin > tymax || tymin > tmax)
				return false;
			if(tymin > tmin)
				tmin	= tymin;
			if(tymax < tmax)
				tmax	= tymax;

			float	tzmin	= (bounds[(int)raySign[2]].z - rayFrom.z) * rayInvDirection.z;
			float	tzmax	= (bounds[1 - (int)raySign[2]].z - rayFrom.z) * rayInvDirection.z;
			if(tmin > tzmax || tzmin > tmax)
				return false;
			if(tzmin > tmin)
				tmin	= tzmin;
			if(tzmax < tmax)
				tmax	= tzmax;

			return tmin < lambda_max && tmax > lambda_min;
		}

		public void	reportPlanesOverlappingNodex(NodeOverlapCallback nodeCallback, Plane[] planes)
		{
			walkStacklessQuantizedTree(nodeCallback, planes, 0, m_curNodeIndex);
		}

		private void	walkStacklessQuantizedTree(NodeOverlapCallback nodeCallback, Plane[] planes, int startNodeIndex, int endNodeIndex)
		{
			int	curIndex	= startNodeIndex;
			while(curIndex < endNodeIndex)
			{
				Node	node	= m_quantizedContiguousNodes[curIndex];
				bool	overlap	= testPlanes(ref node, planes);
				bool	isLeaf	= node.isLeafNode();
				bool	isEx	= isLeaf && node.isExNode();
				if(isLeaf && overlap)
				{
					if(isEx)
					{
						int	part, triangleIndex, exTriangles;
						node.getInfo(out part, out triangleIndex, out exTriangles);
						nodeCallback(part, triangleIndex);
						Node	exNode	= m_quantizedContiguousNodes[curIndex + 1];
						for(int i = 0; i < exTriangles; i++)
							nodeCallback(part, exNode.getExTriangleIndex(i));
					}
					else
						nodeCallback(node.getPartId(), node.getTriangleIndex());
				}
				if(overlap || isLeaf)
				{
					curIndex++;
					if(isEx)
						curIndex++;
				}
				else
					curIndex	+= node.getEscapeIndex();
			}
		}

		/// <summary>
		/// Box-against-planes test using the corner farthest along each plane normal. It rejects
		/// only when that corner is on the negative side of some plane, so boxes that straddle a
		/// plane pass.
		/// </summary>
		private bool	testPlanes(ref Node node, Plane[] planes)
		{
			Vector3	aabbMin	= unQuantize(ref node.aabbMin);
			Vector3	aabbMax	= unQuantize(ref node.aabbMax);
			for(int i = 0; i < planes.Length; i++)
			{
				Plane	plane	= planes[i];
				Vector3	n	= plane.normal;
				Vector3	positive	= new Vector3(n.x > 0f ? aabbMax.x : aabbMin.x, n.y > 0f ? aabbMax.y : aabbMin.y, n.z > 0f ? aabbMax.z : aabbMin.z);
				if(!plane.GetSide(positive))
					return false;
			}
			return true;
		}

		/// <summary>
		/// This walk reads every leaf as a plain leaf. Ex leaves and their companion nodes are not
		/// decoded here, so it only gives the right triangles on trees built with useExNode off.
		/// </summary>
		private void	walkStacklessQuantizedTreeNoEx(NodeOverlapCallback nodeCallback, Plane[] planes, int startNodeIndex, int endNodeIndex)
		{
			int		curIndex	= startNodeIndex;
			Code	code		= Code.PARTIAL;
			while(curIndex < endNodeIndex)
			{
				Node	node	= m_quantizedContiguousNodes[curIndex];
				code	= testPlanesCode(ref node, planes);
				bool	isLeaf	= node.isLeafNode();
				if(code == Code.INSIDE && !isLeaf)
				{
					// whole subtree is inside: report all leaves
					int	endIndex	= curIndex + node.getEscapeIndex();
					curIndex++;
					for(; curIndex < endIndex; curIndex++)
					{
						node	= m_quantizedContiguousNodes[curIndex];
						if(node.isLeafNode())
							nodeCallback(node.getPartId(), node.getTriangleIndex());
					}
				}
				else
				{
					bool	overlap	= code != Code.OUTSIDE;
					if(isLeaf && overlap)
						nodeCallback(node.getPartId(), node.getTriangleIndex());
					if(overlap || isLeaf)
						curIndex++;
					else
						curIndex	+= node.getEscapeIndex();
				}
			}
		}

		public void	reportFrontToBack(NodeOverlapFunc nodeFunc, PriorityQueueFB stack, Vector3 camPos, Plane[] planes)
		{
			walkFrontToBack(nodeFunc, stack, camPos, planes, 0);
		}

		/// <summary>
		/// Best-first traversal. Children are queued by distance squared divided by box size
		/// squared, so large or nearby nodes come out first. Traversal stops as soon as nodeFunc
		/// returns false.
		/// </summary>
		private void	walkFrontToBack(NodeOverlapFunc nodeFunc, PriorityQueueFB stack, Vector3 camPos, Plane[] planes, int startNodeIndex)
		{
			Node					node		= new Node();
			PriorityQueueFB.Item	item		= new PriorityQueueFB.Item();
			Code					code		= Code.INSIDE;
			int						nodeIndex	= startNodeIndex;
			stackMaxCount	= 0;

			Action	pushItem	= () =>
			{
				Vector3	aabbMin	= unQuantize(ref node.aabbMin);
				Vector3	aabbMax	= unQuantize(ref node.aabbMax);
				Vector3	center	= (aabbMax + aabbMin) * 0.5f;
				item.priority	= (center - camPos).sqrMagnitude;
				float	sizeSqr	= (aabbMax - aabbMin).sqrMagnitude;
				// Dividing by the squared diagonal favours big boxes. A degenerate box with zero
				// size gives an infinite or NaN priority.
				item.priority	= item.priority / sizeSqr;
				item.nodeIndex	= nodeIndex;
				if(code == Code.PARTIAL)
					item.nodeIndex	|= PriorityQueueFB.Item.INDEX_PARTIAL;
				stack.Enqueue(item);
			};

			stack.Clear();
			// The root goes in flagged PARTIAL so its children get plane-tested. Once a node is
			// found INSIDE, its descendants skip plane tests.
			stack.Enqueue(new PriorityQueueFB.Item { nodeIndex = nodeIndex | PriorityQueueFB.Item.INDEX_PARTIAL, priority = 0f });
			while(!stack.IsEmpty)
			{
				if(stackMaxCount < stack.Count)
					stackMaxCount	= stack.Count;

				item	= stack.Dequeue();
				// The top bit of nodeIndex carries the PARTIAL flag; it is masked off before
				// indexing.
				nodeIndex	= item.nodeIndex & PriorityQueueFB.Item.INDEX_MASK;
				bool	partial	= (item.nodeIndex & PriorityQueueFB.Item.INDEX_PARTIAL) != 0;
				node	= m_quantizedContiguousNodes[nodeIndex];
				if(node.isLeafNode())
				{
					if(!nodeFunc(node.getPartId(), node.getTriangleIndex()))
						return;
				}
				else
				{
					// left child
					nodeIndex	+= 1;
					node	= m_quantizedContiguousNodes[nodeIndex];
					if(planes != null && partial)
						code	= testPlanesCode(ref node, planes);
					else
						code	= Code.INSIDE;
					if(code != Code.OUTSIDE)
						pushItem();

					// right child
					if(node.isLeafNode())
						nodeIndex	+= 1;
					else
						nodeIndex	+= node.getEscapeIndex();
					node	= m_quantizedContiguousNodes[nodeIndex];
					if(planes != null && partial)
						code	= testPlanesCode(ref node, planes);
					else
						code	= Code.INSIDE;
					if(code != Code.OUTSIDE)
						pushItem();
				}
			}
		}

		/// <summary>
		/// Returns OUTSIDE when the box's far corner (along the normal) is behind any plane. It
		/// returns PARTIAL when only the near corner is behind one, and INSIDE when both corners
		/// pass every plane.
		/// </summary>
		public Code	testPlanesCode(ref Node node, Plane[] planes)
		{
			Vector3	aabbMin	= unQuantize(ref node.aabbMin);
			Vector3	aabbMax	= unQuantize(ref node.aabbMax);
			bool	partial	= false;
			for(int i = 0; i < planes.Length; i++)
			{
				Plane	plane	= planes[i];
				Vector3	n	= plane.normal;
				Vector3	positive	= new Vector3(n.x > 0f ? aabbMax.x : aabbMin.x, n.y > 0f ? aabbMax.y : aabbMin.y, n.z > 0f ? aabbMax.z : aabbMin.z);
				if(!plane.GetSide(positive))
					return Code.OUTSIDE;
				Vector3	negative	= new Vector3(-n.x > 0f ? aabbMax.x : aabbMin.x, -n.y > 0f ? aabbMax.y : aabbMin.y, -n.z > 0f ? aabbMax.z : aabbMin.z);
				if(!plane.GetSide(negative))
					partial	= true;
			}
			if(partial)
				return Code.PARTIAL;
			return Code.INSIDE;
		}

		private bool	testQuantizedAabbAgainstQuantizedAabb(ref AabbV aabbMin1, ref AabbV aabbMax1, ref AabbV aabbMin2, ref AabbV aabbMax2)
		{
			if(aabbMin1.x > aabbMax2.x)	return false;
			if(aabbMax1.x < aabbMin2.x)	return false;
			if(aabbMin1.y > aabbMax2.y)	return false;
			if(aabbMax1.y < aabbMin2.y)	return false;
			if(aabbMin1.z > aabbMax2.z)	return false;
			if(aabbMax1.z < aabbMin2.z)	return false;
			return true;
		}

		public void	quantize(ref AabbV res, ref Vector3 point, bool isMax)
		{
			// Points outside the padded bounds would wrap in the ushort cast; the public query
			// paths clamp to m_bvhAabbMin/Max first.
			Vector3	v	= point - m_bvhAabbMin;
			v.x	*= m_bvhQuantization.x;
			v.y	*= m_bvhQuantization.y;
			v.z	*= m_bvhQuantization.z;
			// Max coordinates round up and are forced odd, and min coordinates round down and are
			// forced even. A quantized box therefore always encloses the real one, so overlap
			// tests can give false positives but never false negatives. Example: 10.4 becomes 11
			// for a max and 10 for a min.
			if(isMax)
			{
				res.x	= (ushort)((ushort)(v.x + 1f) | 1);
				res.y	= (ushort)((ushort)(v.y + 1f) | 1);
				res.z	= (ushort)((ushort)(v.z + 1f) | 1);
				return;
			}
			res.x	= (ushort)((ushort)v.x & 0xFFFE);
			res.y	= (ushort)((ushort)v.y & 0xFFFE);
			res.z	= (ushort)((ushort)v.z & 0xFFFE);
		}

		private void	quantizeWithClamp(ref AabbV res, ref Vector3 point2, bool isMax)
		{
			Vector3	clamped	= point2;
			clamped	= Extension.max(clamped, ref m_bvhAabbMin);
			clamped	= Extension.min(clamped, ref m_bvhAabbMax);
			quantize(ref res, ref clamped, isMax);
		}

		public Vector3	unQuantize(ref AabbV vecIn)
		{
			return new Vector3(vecIn.x * m_bvhQuantizationInv.x, vecIn.y * m_bvhQuantizationInv.y, vecIn.z * m_bvhQuantizationInv.z) + m_bvhAabbMin;
		}

		public void	setQuantizationValues(Vector3 bvhAabbMin, Vector3 bvhAabbMax, float quantizationMargin = 1f)
		{
			// The margin widens the box on every side, so points on the model's surface do not
			// quantize onto the array edges.
			Vector3	margin	= new Vector3(quantizationMargin, quantizationMargin, quantizationMargin);
			m_bvhAabbMin	= bvhAabbMin - margin;
			m_bvhAabbMax	= bvhAabbMax + margin;
			Vector3	range	= m_bvhAabbMax - m_bvhAabbMin;
			// Maps the padded bounds onto 0..65533, which leaves headroom so that quantize's +1
			// and |1 on max coordinates stay inside ushort. Example: a range of 100 gives a factor
			// of 655.33 per unit.
			m_bvhQuantization	= Extension.div(new Vector3(65533f, 65533f, 65533f), ref range);
			// The inverse is used by unQuantize on every node test, so it is precomputed here
			// rather than dividing each time.
			m_bvhQuantizationInv	= new Vector3(1f / m_bvhQuantization.x, 1f / m_bvhQuantization.y, 1f / m_bvhQuantization.z);
		}

		public void	buildInternal()
		{
			int	numLeafNodes	= quantizedLeafNodes.Length;
			// Room for 2*N nodes is enough because a binary tree over N leaves has 2N-1 nodes, and
			// an ex leaf uses two slots while replacing at least two leaves.
			m_quantizedContiguousNodes	= new Node[2 * numLeafNodes];
			m_curNodeIndex	= 0;
			buildTree(0, numLeafNodes);
			// The leaf list is released after the build; later quantize and walk calls read only
			// the contiguous node array.
			quantizedLeafNodes	= null;
		}

		private void	buildTree(int startIndex, int endIndex)
		{
			int	numIndices	= endIndex - startIndex;
			int	curIndex	= m_curNodeIndex;
			if(numIndices == 1)
			{
				assignInternalNodeFromLeafNode(m_curNodeIndex, startIndex);
				m_curNodeIndex++;
				return;
			}
			// Nine leaves is the limit because the head keeps one triangle and the companion node
			// holds eight more. An ex leaf takes two array slots, so the index advances by 2.
			if(useExNode && numIndices <= 9 && assignInternalNodeFromLeafNodeEx(m_curNodeIndex, startIndex, numIndices))
			{
				m_curNodeIndex	+= 2;
				return;
			}

			int	splitAxis	= calcSplittingAxis(startIndex, endIndex);
			int	splitIndex	= sortAndCalcSplittingIndex(startIndex, endIndex, splitAxis);
			int	internalNodeIndex	= m_curNodeIndex;

			// The merge starts from an inverted box (min set to the overall max, max set to the
			// overall min), so the first merged leaf box replaces it on every axis.
			setInternalNodeAabbMin(m_curNodeIndex, ref m_bvhAabbMax);
			setInternalNodeAabbMax(m_curNodeIndex, ref m_bvhAabbMin);
			for(int i = startIndex; i < endIndex; i++)
				mergeInternalNodeAabb(m_curNodeIndex, getAabbMin(i), getAabbMax(i));

			m_curNodeIndex++;
			buildTree(startIndex, splitIndex);
			buildTree(splitIndex, endIndex);

			// The escape offset counts the node itself and its whole subtree. Walkers add it to
			// skip a subtree that is rejected. It is stored negated so that the sign tells
			// internal nodes from leaves.
			int	escapeIndex	= m_curNodeIndex - curIndex;
			setInternalNodeEscapeIndex(internalNodeIndex, escapeIndex);
		}

		private int	calcSplittingAxis(int startIndex, int endIndex)
		{
			Vector3	means		= Vector3.zero;
			Vector3	variance	= Vector3.zero;
			int		numIndices	= endIndex - startIndex;

			for(int i = startIndex; i < endIndex; i++)
			{
				Vector3	center	= 0.5f * (getAabbMax(i) + getAabbMin(i));
				means	+= center;
			}
			means	*= 1f / numIndices;

			for(int i = startIndex; i < endIndex; i++)
			{
				Vector3	diff	= 0.5f * (getAabbMax(i) + getAabbMin(i)) - means;
				diff	= Extension.mul(diff, ref diff);
				variance	+= diff;
			}
			// For two leaves this divides by 1. A single leaf never gets here because buildTree
			// returns early when numIndices is 1.
			variance	*= 1f / (numIndices - 1);

			return Extension.maxAxis(variance);
		}

		private int	sortAndCalcSplittingIndex(int startIndex, int endIndex, int splitAxis)
		{
			int		splitIndex	= startIndex;
			int		numIndices	= endIndex - startIndex;
			Vector3	means	= Vector3.zero;

			for(int i = startIndex; i < endIndex; i++)
			{
				Vector3	center	= 0.5f * (getAabbMax(i) + getAabbMin(i));
				means	+= center;
			}
			means	*= 1f / numIndices;

			float	splitValue	= means[splitAxis];
			for(int i = startIndex; i < endIndex; i++)
			{
				if((0.5f * (getAabbMax(i) + getAabbMin(i)))[splitAxis] > splitValue)
				{
					swapLeafNodes(i, splitIndex);
					splitIndex++;
				}
			}

			// avoid unbalanced trees
			int	rangeBalancedIndices	= numIndices / 3;
			if(splitIndex <= startIndex + rangeBalancedIndices || splitIndex >= endIndex - 1 - rangeBalancedIndices)
				splitIndex	= startIndex + (numIndices >> 1);

			return splitIndex;
		}

		private void	swapLeafNodes(int i, int splitIndex)
		{
			Node	tmp	= quantizedLeafNodes[i];
			quantizedLeafNodes[i]	= quantizedLeafNodes[splitIndex];
			quantizedLeafNodes[splitIndex]	= tmp;
		}

		private void	assignInternalNodeFromLeafNode(int internalNode, int leafNodeIndex)
		{
			m_quantizedContiguousNodes[internalNode]	= quantizedLeafNodes[leafNodeIndex];
		}

		/// <summary>
		/// Folds up to nine leaves into a leaf plus a companion node, but only when all of them
		/// belong to the same part; otherwise it returns false and the caller splits normally.
		/// numIndices becomes the count of extra triangles (at most 8), which fits the 4-bit field.
		/// </summary>
		private bool	assignInternalNodeFromLeafNodeEx(int internalNode, int leafNodeIndex, int numIndices)
		{
			numIndices--;
			int	part	= quantizedLeafNodes[leafNodeIndex].getPartId();
			for(int i = 0; i < numIndices; i++)
			{
				if(part != quantizedLeafNodes[leafNodeIndex + 1 + i].getPartId())
					return false;
			}

			m_quantizedContiguousNodes[internalNode].aabbMin	= quantizedLeafNodes[leafNodeIndex].aabbMin;
			m_quantizedContiguousNodes[internalNode].aabbMax	= quantizedLeafNodes[leafNodeIndex].aabbMax;
			for(int i = 0; i < numIndices; i++)
				mergeInternalNodeAabb(internalNode, getAabbMin(leafNodeIndex + 1 + i), getAabbMax(leafNodeIndex + 1 + i));
			m_quantizedContiguousNodes[internalNode].setInfo(part, quantizedLeafNodes[leafNodeIndex].getTriangleIndex(), numIndices);

			Node	exNode	= new Node();
			for(int i = 0; i < numIndices; i++)
			{
				int	triangleIndex	= quantizedLeafNodes[leafNodeIndex + 1 + i].getTriangleIndex();
				exNode.setExTriangleIndex(i, triangleIndex);
			}
			m_quantizedContiguousNodes[internalNode + 1]	= exNode;
			return true;
		}

		private Vector3	getAabbMin(int nodeIndex)
		{
			return unQuantize(ref quantizedLeafNodes[nodeIndex].aabbMin);
		}

		private Vector3	getAabbMax(int nodeIndex)
		{
			return unQuantize(ref quantizedLeafNodes[nodeIndex].aabbMax);
		}

		private void	setInternalNodeAabbMin(int nodeIndex, ref Vector3 aabbMin)
		{
			quantize(ref m_quantizedContiguousNodes[nodeIndex].aabbMin, ref aabbMin, false);
		}

		private void	setInternalNodeAabbMax(int nodeIndex, ref Vector3 aabbMax)
		{
			quantize(ref m_quantizedContiguousNodes[nodeIndex].aabbMax, ref aabbMax, true);
		}

		private void	setInternalNodeEscapeIndex(int nodeIndex, int escapeIndex)
		{
			m_quantizedContiguousNodes[nodeIndex].m_escapeIndexOrTriangleIndex	= -escapeIndex;
		}

		private void	mergeInternalNodeAabb(int nodeIndex, Vector3 newAabbMin, Vector3 newAabbMax)
		{
			AabbV	quantizedAabbMin	= new AabbV();
			AabbV	quantizedAabbMax	= new AabbV();
			quantize(ref quantizedAabbMin, ref newAabbMin, false);
			quantize(ref quantizedAabbMax, ref newAabbMax, true);

			Node	node	= m_quantizedContiguousNodes[nodeIndex];
			if(node.aabbMin.x > quantizedAabbMin.x)	node.aabbMin.x	= quantizedAabbMin.x;
			if(node.aabbMax.x < quantizedAabbMax.x)	node.aabbMax.x	= quantizedAabbMax.x;
			if(node.aabbMin.y > quantizedAabbMin.y)	node.aabbMin.y	= quantizedAabbMin.y;
			if(node.aabbMax.y < quantizedAabbMax.y)	node.aabbMax.y	= quantizedAabbMax.y;
			if(node.aabbMin.z > quantizedAabbMin.z)	node.aabbMin.z	= quantizedAabbMin.z;
			if(node.aabbMax.z < quantizedAabbMax.z)	node.aabbMax.z	= quantizedAabbMax.z;
			m_quantizedContiguousNodes[nodeIndex]	= node;
		}

		public void	Serialize(BinaryWriter st)
		{
			st.Write(m_bvhAabbMin.x);
			st.Write(m_bvhAabbMin.y);
			st.Write(m_bvhAabbMin.z);
			st.Write(m_bvhAabbMax.x);
			st.Write(m_bvhAabbMax.y);
			st.Write(m_bvhAabbMax.z);
			st.Write(m_bvhQuantization.x);
			st.Write(m_bvhQuantization.y);
			st.Write(m_bvhQuantization.z);
			st.Write(m_curNodeIndex);
			for(int i = 0; i < m_curNodeIndex; i++)
			{
				Node	node	= m_quantizedContiguousNodes[i];
				st.Write(node.m_escapeIndexOrTriangleIndex);
				st.Write(node.aabbMin.x);
				st.Write(node.aabbMin.y);
				st.Write(node.aabbMin.z);
				st.Write(node.aabbMax.x);
				st.Write(node.aabbMax.y);
				// Per node: 4 bytes of int plus six ushort coordinates gives 16 bytes, the stride
				// the reader checks.
				st.Write(node.aabbMax.z);
			}
			for(int i = 0; i < 16; i++)
				st.Write((byte)0);
		}

		public void	DeSerialize(BinaryReader st, int lenght)
		{
			m_bvhAabbMin	= new Vector3(st.ReadSingle(), st.ReadSingle(), st.ReadSingle());
			m_bvhAabbMax	= new Vector3(st.ReadSingle(), st.ReadSingle(), st.ReadSingle());
			m_bvhQuantization	= new Vector3(st.ReadSingle(), st.ReadSingle(), st.ReadSingle());
			m_bvhQuantizationInv	= new Vector3(1f / m_bvhQuantization.x, 1f / m_bvhQuantization.y, 1f / m_bvhQuantization.z);
			m_curNodeIndex	= st.ReadInt32();
			lenght	-= 40;
			if(m_curNodeIndex < 0 || (m_curNodeIndex + 1) * 16 > lenght)
				throw new Exception("Error data of QuantizedBvh");

			// One spare slot is allocated beyond the stored node count.
			m_quantizedContiguousNodes	= new Node[m_curNodeIndex + 1];
			for(int i = 0; i < m_curNodeIndex; i++)
			{
				Node	node	= new Node();
				node.m_escapeIndexOrTriangleIndex	= st.ReadInt32();
				node.aabbMin.x	= st.ReadUInt16();
				node.aabbMin.y	= st.ReadUInt16();
				node.aabbMin.z	= st.ReadUInt16();
				node.aabbMax.x	= st.ReadUInt16();
				node.aabbMax.y	= st.ReadUInt16();
				node.aabbMax.z	= st.ReadUInt16();
				m_quantizedContiguousNodes[i]	= node;
			}
		}

		[StructLayout(LayoutKind.Sequential, Pack = 2)]
		public struct Node
		{
			public const	int	MAX_NUM_PARTS_IN_BITS	= 11;
			public const	int	MAX_NUM_CLUSTER_IN_BITS	= 4;

			public	int		m_escapeIndexOrTriangleIndex;
			public	AabbV	aabbMin;
			public	AabbV	aabbMax;

			public bool	isLeafNode()
			{
				return m_escapeIndexOrTriangleIndex >= 0;
			}

			public int	getEscapeIndex()
			{
				return -m_escapeIndexOrTriangleIndex;
			}

			public int	getTriangleIndex()
			{
				return m_escapeIndexOrTriangleIndex & 0xFFFF;
			}

			public int	getPartId()
			{
				// The arithmetic shift assumes leaves never carry a negative value; internal nodes
				// store a negated escape offset, so this is only meaningful after isLeafNode is
				// true.
				return m_escapeIndexOrTriangleIndex >> 20;
			}

			public bool	isExNode()
			{
				// A leaf is an "ex" leaf when the 4-bit count field is nonzero; the node that
				// follows it then holds up to eight extra triangle indices instead of a box.
				int	info	= m_escapeIndexOrTriangleIndex >> 16;
				return (info & 0xF) != 0;
			}

			public void	getInfo(out int part, out int triangleIndex, out int exTriangles)
			{
				triangleIndex	= m_escapeIndexOrTriangleIndex & 0xFFFF;
				int	info	= m_escapeIndexOrTriangleIndex >> 16;
				part	= info >> 4;
				exTriangles	= info & 0xF;
			}

			public void	setInfo(int part, int triangleIndex, int exTriangles)
			{
				// Packs a combined leaf: bits 20 and up hold the part, bits 16-19 the count of
				// extra triangles (1..8), and the low 16 bits the first triangle index. Example:
				// part 3, 2 extras, triangle 100 gives (3<<4|2)<<16|100. The nonzero 4-bit count
				// is what isExNode tests, so a plain leaf must keep those bits zero.
				m_escapeIndexOrTriangleIndex	= (part << 4 | exTriangles) << 16 | triangleIndex;
			}

			/// <summary>
			/// The companion ex node reuses every field as 16-bit storage: slots 0 and 1 live in
			/// the int, slots 2 to 7 in the six box coordinates. Indices above 65535 cannot be
			/// stored here.
			/// </summary>
			public int	getExTriangleIndex(int i)
			{
				switch(i)
				{
				case 0:	return m_escapeIndexOrTriangleIndex & 0xFFFF;
				case 1:	return (m_escapeIndexOrTriangleIndex >> 16) & 0xFFFF;
				case 2:	return aabbMin.x;
				case 3:	return aabbMin.y;
				case 4:	return aabbMin.z;
				case 5:	return aabbMax.x;
				case 6:	return aabbMax.y;
				case 7:	return aabbMax.z;
				default:	return 0;
				}
			}

			public void	setExTriangleIndex(int i, int triangleIndex)
			{
				switch(i)
				{
				// Slots 0 and 1 are OR-ed into the int, so this relies on the node starting out
				// zeroed, as a fresh Node does.
				case 0:	m_escapeIndexOrTriangleIndex	|= triangleIndex;		return;
				case 1:	m_escapeIndexOrTriangleIndex	|= triangleIndex << 16;	return;
				case 2:	aabbMin.x	= (ushort)triangleIndex;	return;
				case 3:	aabbMin.y	= (ushort)triangleIndex;	return;
				case 4:	aabbMin.z	= (ushort)triangleIndex;	return;
				case 5:	aabbMax.x	= (ushort)triangleIndex;	return;
				case 6:	aabbMax.y	= (ushort)triangleIndex;	return;
				case 7:	aabbMax.z	= (ushort)triangleIndex;	return;
				default:	return;
				}
			}
		}

		public class WalkerMOCFrontToBackPlanes : Walker
		{
			private	QuantizedBvh	bvh;
			public	NodeOverlapContextFunc	nodeFunc;
			private	Vector3			camPos;
			private	Plane[]			planes;
			private	bool			perspective;
			private	float			limitPriority;
			private	static	bool		_MOC_AABB_HandleInited;
			private	static	GCHandle	_MOC_AABB_Handle;
			private	Code			code;
			private	int				nodeIndex;
			private	Node			node;

			private	static	MOC_AABB_Args	_MOC_AABB_Args	= default(MOC_AABB_Args);
			private	static	float[]			_MOC_AABB_ArgsP	= new float[6];

			private struct MOC_AABB_Args
			{
				public float[]	floats;
			}

			[DllImport(StreamVIM, EntryPoint = "SceneBuilder_MOC_TestAABB")]
			private static extern int	SceneBuilder_MOC_TestAABB(IntPtr args);

			public WalkerMOCFrontToBackPlanes()
			{
				// Arguments are passed through one static pinned struct, whose float array is
				// refilled before each native call. All instances share it, so it is allocated
				// once and never freed.
				if(!_MOC_AABB_HandleInited)
				{
					_MOC_AABB_Args.floats	= _MOC_AABB_ArgsP;
					_MOC_AABB_Handle	= GCHandle.Alloc(_MOC_AABB_Args, GCHandleType.Pinned);
					_MOC_AABB_HandleInited	= true;
				}
			}

			public void	Set(QuantizedBvh bvh, NodeOverlapContextFunc nodeFunc, Vector3 camPos, Plane[] planes, bool perspective, float limitPriority)
			{
				this.bvh			= bvh;
				this.nodeFunc		= nodeFunc;
				this.camPos			= camPos;
				this.planes			= planes;
				this.perspective	= perspective;
				this.limitPriority	= limitPriority;
			}

			public override void	PushRoot(PriorityQueueFB stack)
			{
				base.PushRoot(stack);
				stack.Enqueue(new PriorityQueueFB.Item { nodeIndex = PriorityQueueFB.Item.INDEX_PARTIAL, priority = 0f, walker = this });
			}

			private bool	testAABB(PriorityQueueFB.Item item)
			{
				Vector3	aabbMin	= bvh.unQuantize(ref node.aabbMin);
				Vector3	aabbMax	= bvh.unQuantize(ref node.aabbMax);
				_MOC_AABB_ArgsP[0]	= aabbMin.x;
				_MOC_AABB_ArgsP[1]	= aabbMin.y;
				_MOC_AABB_ArgsP[2]	= aabbMin.z;
				_MOC_AABB_ArgsP[3]	= aabbMax.x;
				_MOC_AABB_ArgsP[4]	= aabbMax.y;
				_MOC_AABB_ArgsP[5]	= aabbMax.z;
				// Native occlusion test over the six floats in the pinned args; a return of 0
				// means the box is considered visible.
				return SceneBuilder_MOC_TestAABB(_MOC_AABB_Handle.AddrOfPinnedObject()) == 0;
			}

			private void	pushItem(PriorityQueueFB.Item item)
			{
				Vector3	aabbMin	= bvh.unQuantize(ref node.aabbMin);
				Vector3	aabbMax	= bvh.unQuantize(ref node.aabbMax);
				float	distSqr	= ((aabbMax + aabbMin) * 0.5f - camPos).sqrMagnitude;
				if(perspective)
					item.priority	= distSqr;
				else
					item.priority	= 1f;
				float	sizeSqr	= (aabbMax - aabbMin).sqrMagnitude;
				item.priority	= item.priority / sizeSqr;
				// Nodes whose centre is farther away than their own size are dropped when their
				// priority exceeds limitPriority, and also when the native occlusion test reports
				// them hidden. Closer, large nodes skip both checks and are queued with a negated
				// priority.
				if(distSqr > sizeSqr)
				{
					if(item.priority > limitPriority)
						return;
					_MOC_AABB_ArgsP[0]	= aabbMin.x;
					_MOC_AABB_ArgsP[1]	= aabbMin.y;
					_MOC_AABB_ArgsP[2]	= aabbMin.z;
					_MOC_AABB_ArgsP[3]	= aabbMax.x;
					_MOC_AABB_ArgsP[4]	= aabbMax.y;
					_MOC_AABB_ArgsP[5]	= aabbMax.z;
					if(SceneBuilder_MOC_TestAABB(_MOC_AABB_Handle.AddrOfPinnedObject()) != 0)
						return;
				}
				else
					item.priority	= -item.priority;

				item.nodeIndex	= nodeIndex;
				if(code == Code.PARTIAL)
					item.nodeIndex	|= PriorityQueueFB.Item.INDEX_PARTIAL;
				stack.Enqueue(item);
			}

			public override bool	Step(PriorityQueueFB.Item item)
			{
				nodeIndex	= item.nodeIndex & PriorityQueueFB.Item.INDEX_MASK;
				bool	partial	= (item.nodeIndex & PriorityQueueFB.Item.INDEX_PARTIAL) != 0;
				node	= bvh.m_quantizedContiguousNodes[nodeIndex];
				if(node.isLeafNode())
				{
					if((item.priority < 0f || testAABB(item)) && !nodeFunc(null, node.getPartId(), node.getTriangleIndex()))
						return false;
				}
				else
				{
					nodeIndex++;
					node	= bvh.m_quantizedContiguousNodes[nodeIndex];
					if(planes != null && partial)
						code	= bvh.testPlanesCode(ref node, planes);
					else
						code	= Code.INSIDE;
					if(code != Code.OUTSIDE)
						pushItem(item);

					if(node.isLeafNode())
						nodeIndex++;
					else
						nodeIndex	+= node.getEscapeIndex();
					node	= bvh.m_quantizedContiguousNodes[nodeIndex];
					if(planes != null && partial)
						code	= bvh.testPlanesCode(ref node, planes);
					else
						code	= Code.INSIDE;
					if(code != Code.OUTSIDE)
						pushItem(item);
				}
				return true;
			}
		}

		public class WalkerFrontToBackPlanes : Walker
		{
			private	QuantizedBvh	bvh;
			private	object			context;
			public	NodeOverlapContextFunc	nodeFunc;
			private	Vector3			camPos;
			private	Plane[]			planes;
			private	bool			perspective;
			private	float			limitPriority;
			private	Code			code;
			private	int				nodeIndex;
			private	Node			node;

			public void	Set(QuantizedBvh bvh, object context, NodeOverlapContextFunc nodeFunc, Vector3 camPos, Plane[] planes, bool perspective, float limitPriority)
			{
				this.bvh			= bvh;
				this.context		= context;
				this.nodeFunc		= nodeFunc;
				this.camPos			= camPos;
				this.planes			= planes;
				this.perspective	= perspective;
				this.limitPriority	= limitPriority;
			}

			public override void	PushRoot(PriorityQueueFB stack)
			{
				base.PushRoot(stack);
				stack.Enqueue(new PriorityQueueFB.Item { nodeIndex = PriorityQueueFB.Item.INDEX_PARTIAL, priority = 0f, walker = this });
			}

			private void	pushItem(PriorityQueueFB.Item item)
			{
				Vector3	aabbMin	= bvh.unQuantize(ref node.aabbMin);
				Vector3	aabbMax	= bvh.unQuantize(ref node.aabbMax);
				if(perspective)
				{
					Vector3	center	= (aabbMax + aabbMin) * 0.5f;
					item.priority	= (center - camPos).sqrMagnitude;
				}
				else
					item.priority	= 1f;
				float	sizeSqr	= (aabbMax - aabbMin).sqrMagnitude;
				item.priority	= item.priority / sizeSqr;
				// In orthographic mode the priority is 1/size², so limitPriority acts as a minimum
				// on-screen size cut-off.
				if(item.priority > limitPriority)
					return;

				item.nodeIndex	= nodeIndex;
				if(code == Code.PARTIAL)
					item.nodeIndex	|= PriorityQueueFB.Item.INDEX_PARTIAL;
				stack.Enqueue(item);
			}

			public override bool	Step(PriorityQueueFB.Item item)
			{
				nodeIndex	= item.nodeIndex & PriorityQueueFB.Item.INDEX_MASK;
				bool	partial	= (item.nodeIndex & PriorityQueueFB.Item.INDEX_PARTIAL) != 0;
				node	= bvh.m_quantizedContiguousNodes[nodeIndex];
				if(node.isLeafNode())
				{
					if(!nodeFunc(context, node.getPartId(), node.getTriangleIndex()))
						return false;
				}
				else
				{
					nodeIndex++;
					node	= bvh.m_quantizedContiguousNodes[nodeIndex];
					if(planes != null && partial)
						code	= bvh.testPlanesCode(ref node, planes);
					else
						code	= Code.INSIDE;
					if(code != Code.OUTSIDE)
						pushItem(item);

					if(node.isLeafNode())
						nodeIndex++;
					else
						nodeIndex	+= node.getEscapeIndex();
					node	= bvh.m_quantizedContiguousNodes[nodeIndex];
					if(planes != null && partial)
						code	= bvh.testPlanesCode(ref node, planes);
					else
						code	= Code.INSIDE;
					if(code != Code.OUTSIDE)
						pushItem(item);
				}
				return true;
			}
		}

		public class Walker
		{
			public PriorityQueueFB	stack;

			public virtual void	PushRoot(PriorityQueueFB stack)
			{
				this.stack	= stack;
			}

			public virtual bool	Step(PriorityQueueFB.Item item)
			{
				return false;
			}
		}

		public class WalkerRoot
		{
			public	int				stackMaxCount;
			private	PriorityQueueFB	stack;

			public void	Set(PriorityQueueFB stack)
			{
				this.stack	= stack;
			}

			public void	Reset()
			{
				stackMaxCount	= 0;
				stack.Clear();
			}

			public void	PushRoot(Walker walker)
			{
				walker.PushRoot(stack);
			}

			public void	Process()
			{
				while(!stack.IsEmpty)
				{
					if(stackMaxCount < stack.Count)
						stackMaxCount	= stack.Count;
					PriorityQueueFB.Item	item	= stack.Dequeue();
					if(!item.walker.Step(item))
						return;
				}
			}
		}

		public class PriorityQueueFB
		{
			private List<Item>	_baseHeap;

			public PriorityQueueFB()
			{
				_baseHeap	= new List<Item>();
			}

			public PriorityQueueFB(int capacity)
			{
				_baseHeap	= new List<Item>(capacity);
			}

			// positive priorities ascending, negative ones by absolute value
			private int	compare(Item x, Item y)
			{
				double	diff	= 0;
				if(x.priority > 0f)
				{
					if(y.priority > 0f)
						diff	= x.priority - y.priority;
					else
						diff	= 1;
				}
				else if(y.priority > 0f)
					diff	= -1;
				else
					diff	= -x.priority - -y.priority;

				if(diff == 0)
					return (x.nodeIndex & Item.INDEX_MASK) - (y.nodeIndex & Item.INDEX_MASK);
				if(diff < 0)
					return -1;
				return 1;
			}

			public void	Enqueue(Item item)
			{
				insert(item);
			}

			public Item	Dequeue()
			{
				if(!IsEmpty)
				{
					Item	result	= _baseHeap[0];
					deleteRoot();
					return result;
				}
				throw new InvalidOperationException("Priority queue is empty");
			}

			public Item	Peek()
			{
				if(!IsEmpty)
					return _baseHeap[0];
				throw new InvalidOperationException("Priority queue is empty");
			}

			public bool	IsEmpty	{ get { return _baseHeap.Count == 0; } }

			public void	Clear()
			{
				_baseHeap.Clear();
			}

			public int	Count	{ get { return _baseHeap.Count; } }

			private void	exchangeElements(int pos1, int pos2)
			{
				Item	tmp	= _baseHeap[pos1];
				_baseHeap[pos1]	= _baseHeap[pos2];
				_baseHeap[pos2]	= tmp;
			}

			private void	insert(Item item)
			{
				_baseHeap.Add(item);
				heapifyFromEndToBeginning(_baseHeap.Count - 1);
			}

			private int	heapifyFromEndToBeginning(int pos)
			{
				if(pos >= _baseHeap.Count)
					return -1;

				while(pos > 0)
				{
					int	parentPos	= (pos - 1) / 2;
					if(compare(_baseHeap[parentPos], _baseHeap[pos]) <= 0)
						break;
					exchangeElements(parentPos, pos);
					pos	= parentPos;
				}
				return pos;
			}

			private void	deleteRoot()
			{
				if(_baseHeap.Count <= 1)
				{
					_baseHeap.Clear();
					return;
				}
				// Standard binary heap removal: the last element moves to the root and is sifted
				// down.
				_baseHeap[0]	= _baseHeap[_baseHeap.Count - 1];
				_baseHeap.RemoveAt(_baseHeap.Count - 1);
				heapifyFromBeginningToEnd(0);
			}

			private void	heapifyFromBeginningToEnd(int pos)
			{
				if(pos >= _baseHeap.Count)
					return;

				while(true)
				{
					int	smallest	= pos;
					int	left		= 2 * pos + 1;
					int	right		= 2 * pos + 2;
					if(left < _baseHeap.Count && compare(_baseHeap[smallest], _baseHeap[left]) > 0)
						smallest	= left;
					if(right < _baseHeap.Count && compare(_baseHeap[smallest], _baseHeap[right]) > 0)
						smallest	= right;
					if(smallest == pos)
						break;
					exchangeElements(smallest, pos);
					pos	= smallest;
				}
			}

			public struct Item
			{
				public const	int	INDEX_MASK		= int.MaxValue;
				public const	int	INDEX_PARTIAL	= int.MinValue;

				public	int		nodeIndex;
				public	float	priority;
				public	Walker	walker;
			}
		}

		[StructLayout(LayoutKind.Sequential, Pack = 2)]
		public struct AabbV
		{
			public ushort	x;
			public ushort	y;
			public ushort	z;
		}

		public enum Code
		{
			INSIDE	= 0,
			OUTSIDE	= 1,
			PARTIAL	= 2,
		}

		public delegate void	NodeCallback(int nodeIndex, ref Node node, int subPart, int triangleIndex);
		public delegate void	NodeOverlapCallback(int subPart, int triangleIndex);
		public delegate bool	NodeOverlapContextFunc(object context, int subPart, int triangleIndex);
		public delegate bool	NodeOverlapFunc(int subPart, int triangleIndex);
	}


}
