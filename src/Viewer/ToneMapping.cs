/*
 * Applies adaptive tone mapping as an image effect. Each frame the source's luminance is drawn
 * into a 256x256 texture and halved down to 2x2 to get an average. An adaptation pass blends that
 * average with the previous frame's result, and the apply pass uses the adapted value on the full
 * image. Two 1x1 textures alternate, so the adaptation reads last frame's output while writing the
 * new one.
 */
using aux;
using UnityEngine;


[ExecuteInEditMode]
[AddComponentMenu("Image Effects/Tone Mapping")]
public class ToneMapping : MonoBehaviour
{
	/// <summary>
	/// Ping-pong pair: curAdaptIndex names the one that holds the latest adapted value.
	/// </summary>
	RenderTexture[] adaptRenderTex = new RenderTexture[2];
	int curAdaptIndex = 0;

	public float dK = 0.001f;
	public float minimumK = 0.8f;
	public float maximumK = 1.2f;
	public float N = 0.5f;

	public Shader shaderLum = null;
	private Material m_materialLum = null;
	public Shader shaderAverage = null;
	private Material m_materialAverage = null;
	public Shader shaderAdapt = null;
	private Material m_materialAdapt = null;
	public Shader shaderApply = null;
	private Material m_materialApply = null;
	public const float minDeltaK = 0.001f;
	public const float maxDeltaK = 1.0f;

	/// <summary>
	/// Each material is created on first use from its shader and hidden from the scene; OnDestroy
	/// frees all four.
	/// </summary>
	protected Material materialLum
	{
		get
		{
			if(m_materialLum == null)
			{
				m_materialLum = new Material(shaderLum);
				m_materialLum.hideFlags = HideFlags.HideAndDontSave;
			}
			return m_materialLum;
		}
	}
    protected Material materialAverage
	{
		get
		{
			if(m_materialAverage == null)
			{
				m_materialAverage = new Material(shaderAverage);
				m_materialAverage.hideFlags = HideFlags.HideAndDontSave;
			}
			return m_materialAverage;
		}
	}
    protected Material materialAdapt
	{
		get
		{
			if(m_materialAdapt == null)
			{
				m_materialAdapt = new Material(shaderAdapt);
				m_materialAdapt.hideFlags = HideFlags.HideAndDontSave;
			}
			return m_materialAdapt;
		}
	}
    public Material materialApply
	{
		get
		{
			if(m_materialApply == null)
			{
				m_materialApply = new Material(shaderApply);
				m_materialApply.hideFlags = HideFlags.HideAndDontSave;
			}
			return m_materialApply;
		}
	}

	public bool Supported
	{
		get
		{
			// Needs all four shaders assigned and supported by the GPU.
			return SystemInfo.supportsImageEffects && shaderApply.isSupported && shaderLum.isSupported && shaderAverage.isSupported && shaderAdapt.isSupported;
		}
	}

    void Start()
	{
		if(!Supported)
		{
			enabled = false;
			return;
		}
		InitializeResources();
	}

	void InitializeResources()
	{
		for(int i = 0; i < 2; i++)
		{
			if(adaptRenderTex[i] == null)
			{
				adaptRenderTex[i] = new RenderTexture(1, 1, 32);
				adaptRenderTex[i].hideFlags = HideFlags.HideAndDontSave;
			}
		}
	}

    void OnEnable()
	{
		// The supported check runs here only once all four shaders are assigned.
		if(shaderApply != null && shaderLum != null && shaderAverage != null && shaderAdapt != null)
			enabled = Supported;
	}

    void OnDestroy()
	{
		for(int i = 0; i < 2; i++)
		{
			if(adaptRenderTex[i] != null)
			{
				DestroyImmediate(adaptRenderTex[i]);
				adaptRenderTex[i] = null;
			}
		}
		if(m_materialLum)
			DestroyImmediate(m_materialLum);
		if(m_materialAverage)
			DestroyImmediate(m_materialAverage);
		if(m_materialAdapt)
			DestroyImmediate(m_materialAdapt);
		if(m_materialApply)
			DestroyImmediate(m_materialApply);
    }

	void OnRenderImage(RenderTexture source, RenderTexture destination)
	{
        RenderTexture temp = aux.TextureHelper.GetRenderTexture("ToneMapping average", true, 256, 256, 24);
        Graphics.Blit(source, temp, materialLum);

		// From 256x256 the loop runs seven times, through 128, 64, 32, 16, 8 and 4 down to 2x2;
		// each step releases the texture it read from.
		while(temp.width > 2 || temp.height > 2)
		{
			int width = temp.width / 2;
			if(width < 2)
				width = 2;
			int height = temp.height / 2;
			if(height < 2)
				height = 2;
            RenderTexture temp2 = aux.TextureHelper.GetRenderTexture("ToneMapping temp", true, width, height, 24);
			Graphics.Blit(temp, temp2, materialAverage);
            TextureHelper.ReleaseRenderTexture(temp);
            temp = temp2;
		}

		Texture currentTex = CalculateAdaptation(temp);
		materialApply.SetTexture("_AdaptTex", currentTex);

		Graphics.Blit(source, destination, materialApply);

        TextureHelper.ReleaseRenderTexture(temp);
    }

	Texture CalculateAdaptation(Texture averageTexture)
	{
		int next = curAdaptIndex;
		// The index flips between 0 and 1: the previous result is the source and the other texture
		// becomes the new result.
		curAdaptIndex = (curAdaptIndex + 1) % 2;

		// dK is written back clamped to 0.001..1, so an out-of-range inspector value is corrected
		// in place.
		dK = Mathf.Clamp(dK, minDeltaK, maxDeltaK);

		materialAdapt.SetTexture("_AverageTex", averageTexture);
		// _Params packs N, dK, minimumK and maximumK into x, y, z and w.
		materialAdapt.SetVector("_Params", new Vector4(N, dK, minimumK, maximumK));

		Graphics.Blit(adaptRenderTex[next], adaptRenderTex[curAdaptIndex], materialAdapt);
		return adaptRenderTex[curAdaptIndex];
	}
}
