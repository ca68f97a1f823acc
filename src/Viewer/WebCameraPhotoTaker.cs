/*
 * An overlay window that shows a live device camera feed and hands the caller one still image.
 * Open stores the callback, shows the take view and starts a camera. Taking a snapshot pauses the
 * feed and switches to the apply view, retake resumes it, and apply copies the paused frame into a
 * new Texture2D, closes the window and reports it. A close by the user reports failure with a null
 * texture.
 */
using System;
using aux;
using iGUI;
using input2;
using UnityEngine;

public class WebCameraPhotoTaker : MonoBehaviour, IToggleConsumer 
{
	[SerializeField]
	public iGUIElement container;
	
	[SerializeField]
	private iGUIImage img;

	[SerializeField]
	private iGUIElement imageContainer;

	[SerializeField]
	private iGUIElement takeContainer;

	[SerializeField]
	private iGUIElement applyContainer;
	
	[SerializeField]
	private ui.common.Element closeBtn;
	
	[SerializeField]
	private ui.common.Element closeBtn2;
	
	[SerializeField]
	private ui.common.Element takeBtn;

	[SerializeField]
	private iGUIElement nextPrevCameraContainer;
	
	[SerializeField]
	private ui.common.Element cameraName;
	
	[SerializeField]
	private ui.common.Element nextCameraBtn;
	
	[SerializeField]
	private ui.common.Element prevCameraBtn;
	
	[SerializeField]
	private ui.common.Element retakeBtn;
	
	[SerializeField]
	private ui.common.Element applyBtn;
	
	[SerializeField]
	private ui.common.Element blocker;

	[SerializeField]
	private iGUIElement gestureBlocker;
	
	public iGUIElement GestureBlockerElement
	{
		get { return gestureBlocker; }
	}
	
	public static bool logsEnabled = false;

	/// <summary>
	/// Index into WebCamTexture.devices; -1 means no camera chosen yet, and the choice is kept
	/// between openings.
	/// </summary>
	private int currentCamera = -1;
	
	private WebCamTexture wct;

	/// <summary>
	/// Set when a feed starts so Update fits the image again once the first real frame arrives.
	/// </summary>
	private bool needsFit;
	
	private EventedProperty<bool> VisibleProp = new EventedProperty<bool>();

	public bool IsVisible
	{
		get
		{
			return VisibleProp.Value;
		}
		// Shows or hides the container together with the evented property, keeping the two in
		// step.
		private set
		{
			container.setEnabled(value);
			VisibleProp.Value = value;
		}
	}

	void Start () 
	{
		blocker.clickCallback += () =>
		{
			// nothing
		};
		IsVisible = false;
		closeBtn.clickCallback += () =>
		{
			OnUserClosed();
		};
		closeBtn2.clickCallback += () =>
		{
			OnUserClosed();
		};
		takeBtn.clickCallback += () =>
		{
			TakeSnapshot();
		};
		nextCameraBtn.clickCallback += () =>
		{
			NextCamera();
		};
		prevCameraBtn.clickCallback += () =>
		{
			PrevCamera();
		};
		retakeBtn.clickCallback += () =>
		{
			Retake();
		};
		applyBtn.clickCallback += () =>
		{
			Apply();
		};
		iGUIHelper.RegisterMsg(VisibleProp, false, this);
	}

	void Update()
	{
		// The real feed size is known only once the first frame has arrived.
		if (needsFit && wct != null && wct.didUpdateThisFrame)
		{
			needsFit = false;
			SetTexureAndFit(wct);
		}
	}

	#region IToggleConsumer implementation
	/// <summary>
	/// The window counts as an active input consumer only while it is visible.
	/// </summary>
	bool IToggleConsumer.IsActive
	{
		get
		{
			return IsVisible;
		}
	}

	void IConsumer.Consume (IReusableData inputData)
	{
		inputData.ConsumeAllData();
	}

	void IConsumer.Fill (Input2Log log)
	{
		// nothing
	}
	#endregion

	private Action<bool, Texture2D> onFinish;

	/// <summary>
	/// Success is derived from the texture alone: a null texture reports false, and any texture
	/// reports true.
	/// </summary>
	private void CallResult(Texture2D tex)
	{
		Debug.LogWarning("result: " + (tex != null));
		
		if (onFinish != null)
		{
			onFinish(tex != null, tex);	
		}
	}
	
	public void Open(Action<bool, Texture2D> onFinish)
	{
		this.onFinish = onFinish;
		ToggleTakeContainer();
		IsVisible = true;
		var devices = WebCamTexture.devices;

		if (logsEnabled)
		{
			Debug.LogWarning("Open, devices: " + devices.Length);	
		}
		
		// With no camera the window closes at once and reports failure.
		if (devices.Length == 0)
		{
			Close();
			CallResult(null);
			return;
		}

		nextPrevCameraContainer.setEnabled(devices.Length > 1);
		
		// Keeps the previous camera if its index is still valid; otherwise picks the first
		// rear-facing device, or device 0 when every device faces front.
		if (currentCamera < 0 || currentCamera >= devices.Length)
		{
			bool selected = false;
			for (int i=0;i<devices.Length;i++)
			{
				if (!devices[i].isFrontFacing)
				{
					selected = true;
					currentCamera = i;
					break;
				}
			}

			if (!selected)
			{
				currentCamera = 0;	
			}
		}
		
		StartCamera(devices[currentCamera]);
	}

	private void StartCamera(WebCamDevice device)
	{
		// Stops and destroys any running feed first, so only one WebCamTexture exists at a time.
		Clear();

		var name = device.name;

		if (logsEnabled)
		{
			Debug.LogWarning("StartCamera: " + name);	
		}
		
		cameraName.Title = name;
		
		Debug.LogWarning(name);
		wct = new WebCamTexture(name);
		wct.Play();
		// The first fit uses the size the texture reports before any frame arrives; needsFit makes
		// Update fit again with the real size.
		SetTexureAndFit(wct);
		needsFit = true;
	}

	private void OnUserClosed()
	{
		if (logsEnabled)
		{
			Debug.LogWarning("OnUserClosed");	
		}
		CallResult(null);
		Close();
	}

	private void Close()
	{
		if (logsEnabled)
		{
			Debug.LogWarning("Close");
		}
		Clear();
		IsVisible = false;
	}

	private void NextCamera()
	{
		if (wct == null)
			return;
		
		var devices = WebCamTexture.devices;
		if (devices.Length == 0)
			return;

		// Wraps around: with 3 devices the index goes 0, 1, 2, 0.
		currentCamera++;
		if (currentCamera >= devices.Length)
		{
			currentCamera = 0;
		}
		
		StartCamera(devices[currentCamera]);
	}
	
	private void PrevCamera()
	{
		if (wct == null)
			return;
		
		var devices = WebCamTexture.devices;
		if (devices.Length == 0)
			return;

		// Wraps the other way: from 0 it goes to devices.Length - 1.
		currentCamera--;
		if (currentCamera < 0)
		{
			currentCamera = devices.Length-1;
		}
		
		StartCamera(devices[currentCamera]);
	}

	private void Clear()
	{
		if (logsEnabled)
		{
			Debug.LogWarning("Clear");	
		}
		
		if (wct != null)
		{
			if (logsEnabled)
			{
				Debug.LogWarning("Stop");
			}
			wct.Stop();
			if (logsEnabled)
			{
				Debug.LogWarning("Destroy");
			}
			UnityEngine.Object.Destroy(wct);
			wct = null;	
		}

		img.image = null;
	}
	
	private void ToggleTakeContainer(){
		ToggleView(true);
	}

	private void ToggleApplyContainer(){
		ToggleView(false);
	}

	private void ToggleView(bool take){
		takeContainer.setEnabled(take);
		applyContainer.setEnabled(!take);
	}

	private void TakeSnapshot(){
		if (logsEnabled)
		{
			Debug.LogWarning("TakeSnapshot");	
		}
		
		if (wct == null)
			return;
		if (logsEnabled)
		{
			Debug.LogWarning("wct.Pause ();");
		}
		// Pausing freezes the current frame, which Apply later copies.
		wct.Pause ();
		if (logsEnabled)
		{
			Debug.LogWarning("ToggleApplyContainer");
		}
		ToggleApplyContainer ();
	}

	private void Retake()
	{
		if (logsEnabled)
		{
			Debug.LogWarning("Retake");	
		}
		
		if (wct == null)
			return;
		ToggleTakeContainer ();
		if (logsEnabled)
		{
			Debug.LogWarning("Play");
		}
		wct.Play ();
	}

	private void Apply()
	{
		if (logsEnabled)
		{
			Debug.LogWarning("Apply");	
		}
		
		if (wct == null)
			return;
		if (logsEnabled)
		{
			Debug.LogWarning("webCam texture: " + wct.width + "x" + wct.height);
		}

		// Pixels are copied before Close, because Close destroys the WebCamTexture.
		Texture2D tex2d = TextureHelper.CreateFromPixels (
                                               wct.GetPixels (),
                                               "camera photo",
                                               wct.width,
											   wct.height,
                                               TextureFormat.RGB24,
                                               false,
                                               true,
                                               false,
                                               FilterMode.Bilinear
		);

		// Closing before reporting means the window is already hidden when the caller's callback
		// runs.
		Close ();

		if (logsEnabled)
		{
			Debug.LogWarning("CallResult");
		}
		
		CallResult (tex2d);
	}

	/// <summary>
	/// Shows the texture at its own size when it fits the container in both dimensions; otherwise
	/// scales it down and keeps its aspect ratio.
	/// </summary>
	private void SetTexureAndFit(Texture texture)
	{
		img.image = texture;
		var containerSize = imageContainer.rect.size;
		var textureSize = new Vector2 (texture.width, texture.height);
		if (containerSize.x < textureSize.x || containerSize.y < textureSize.y) {
			var size = Vector2.zero;
			
			// Container 500x300 with texture 640x480 (aspect 1.33): the container is wider, so
			// height 300 and width 400; a 400x300 container is not wider, so width 400 and height
			// 300.
			var textureAspect = textureSize.x / textureSize.y;
			//container is wider than a texture
			if (containerSize.x / containerSize.y > textureAspect) {
				size.y = containerSize.y;
				size.x = containerSize.y * textureAspect;
			} else {
				size.x = containerSize.x;
				size.y = containerSize.x / textureAspect;
			}
			img.setWidth (size.x);
			img.setHeight (size.y);
			if (logsEnabled)
			{
				Debug.LogWarning ("setSize 1 " + size);
			}
		} else {
			img.setWidth (textureSize.x);
			img.setHeight (textureSize.y);
			if (logsEnabled)
			{
				Debug.LogWarning ("setSize 2 " + textureSize);
			}
		}
	}
}
