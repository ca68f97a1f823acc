/*
 * Turns per-frame look input from gyro, touch, keyboard, mouse, a space mouse and the wheel into
 * rotation of this transform. The Inject methods only add into accumulators; Update picks one path
 * and then zeroes them all, so input injected after Update in a frame is applied in the next
 * frame. Game mode turns the transform in place with smoothing, while non-game mode orbits it
 * around the scene's navigation pivot. rotationX and rotationY cache the current orientation, and
 * ApplyTransform re-reads them after direct writes. Settings events keep sensitivity, inertia and
 * inversion current.
 */
using aux;
using settings;
using UnityEngine;
using vim;

public class MouseLookAdvanced : MonoBehaviour
{
	/// <summary>
	/// Each instance drives only one axis: MouseX yaws about local Y, MouseY pitches about local X.
	/// </summary>
	public enum RotationAxes {MouseX = 1, MouseY = 2}

	public RotationAxes axes = RotationAxes.MouseX;

	public AdvancedCamera advancedCamera {
		get;
		set;
	}
	/// <summary>
	/// Keyboard deltas are scaled twice: a delta of 1 with defaults gives 1 * 0.5 * 0.18 = 0.09
	/// degrees.
	/// </summary>
	private float keyboardRotationSensivity = 0.18f;
	private float commonSensitivity = 0.5f;

	private bool inversionY;
	private bool inversionX;

	public float minimumX = -360;
	public float maximumX = 360;
	/// <summary>
	/// Pitch limits in degrees, applied by ClampRotation after the angle is wrapped into [-180,
	/// 180].
	/// </summary>
	public float minimumY = -60;
	public float maximumY = 60;

	/// <summary>
	/// Smooth uses the product of these two as its time constant, 0.2 * 0.6 = 0.12 s by default.
	/// </summary>
	float rotationSensitivity = 0.2f;
	float rotationInertia = 0.6f;

	/// <summary>
	/// Yaw target that game-mode smoothing chases; ApplyTransform resets it to the current
	/// rotation.
	/// </summary>
	Quaternion rotationX = Quaternion.identity;

	/// <summary>
	/// Touch and gyro share this accumulator, and any non-zero value here makes Update ignore mouse
	/// and keyboard for that frame.
	/// </summary>
	Vector2 touchDeltaAngles = Vector2.zero;
	Vector2 deltaAngles = Vector2.zero;
	Vector2 deltaSpaceWare = Vector2.zero;

	/// <summary>
	/// Pitch in degrees with positive meaning up, kept as the negated local Euler X angle.
	/// </summary>
	private float rotationY = 0;
	private float deltaWheel = 0;
	/// <summary>
	/// Smooth stops interpolating once the quaternion dot product exceeds this value.
	/// </summary>
	public float smoothEpsilon = 0.999f;

	/// <summary>
	/// Unlike touch, gyro deltas are not scaled by commonSensitivity.
	/// </summary>
	public void InjectLookAxisByGyro(Vector2 delta)
	{
		touchDeltaAngles += delta;
	}
	public void InjectLookAxisByTouch(Vector2 delta)
	{
		touchDeltaAngles += delta * commonSensitivity;
	}

	public void InjectLookAxisByKeyboard(Vector2 delta)
	{
		deltaAngles += delta * commonSensitivity * keyboardRotationSensivity;
	}
	public void InjectLookAxisByMouse(Vector2 delta)
	{
		deltaAngles += delta * commonSensitivity;
	}

	public void InjectSpaceWare(Vector2 delta)
	{
		deltaSpaceWare += delta;
	}

	/// <summary>
	/// Overwrites rather than accumulates, so only the last wheel value injected before Update
	/// counts.
	/// </summary>
	public void InjectMouseWheel(float _deltaWheel) {
		deltaWheel = _deltaWheel;
	}


	/// <summary>
	/// Mouse and keyboard paths run only when no fingers are on the screen; game mode is chosen by
	/// the setting or when the camera reports compatibility.
	/// </summary>
	public void Update()
	{
		 if (touchDeltaAngles != Vector2.zero) {
			UpdateGameMode(touchDeltaAngles);
		} else {
			if(Input.touchCount == 0) {
				if(currentSettings.IsGameNavigation || advancedCamera.IsGameNavigationCompatible()) {
					UpdateGameMode(deltaAngles);
				} else {
					UpdateNonGameMode();
				}
			}
		}
		// Clearing every frame makes the accumulators per-frame; without it the same delta would
		// be applied again each frame.
		touchDeltaAngles = Vector2.zero;
		deltaAngles = Vector2.zero;
		deltaSpaceWare = Vector2.zero;
		deltaWheel = 0;
	}

	/// <summary>
	/// In Camera or Helicopter space-mouse modes the space-mouse delta joins the look delta; in
	/// other modes it orbits around the pivot directly and the smoothed look step below still runs.
	/// </summary>
	void UpdateGameMode(Vector2 delta)
	{
		if(deltaSpaceWare != Vector2.zero)
		{
			if(advancedCamera.navigateSpaceWareMode == Navigation3dConnexionModeEnum.Camera ||
				advancedCamera.navigateSpaceWareMode == Navigation3dConnexionModeEnum.Helicopter)
			{
				delta += deltaSpaceWare;
			}
			else
			{
				var target = Vector3.zero;
				if(Scene.vimRoot != null)
					target = Scene.vimRoot.navigatePivot;
				// The pivot offset is taken into local space before rotating and back to world
				// space afterwards, which yields the offset rotated with the transform.
				var vector_n = this.transform.position - target;
				vector_n = this.transform.InverseTransformDirection (vector_n);

				if (axes == RotationAxes.MouseX)
				{
					if (Mathf.Abs(deltaSpaceWare.x) > 0.001f)
					{
						this.transform.localRotation *= Quaternion.Euler(0f, deltaSpaceWare.x, 0f);
						vector_n = this.transform.TransformDirection(vector_n);
						advancedCamera.Move(target + vector_n - this.transform.position );
					}
				}
				else if (axes == RotationAxes.MouseY)
				{
					if (Mathf.Abs(deltaSpaceWare.y) > 0.001f)
					{
						float hight = transform.localPosition.y;
						// The pitch is re-read from the transform rather than taken from the
						// cache, so rotations made elsewhere are respected.
						rotationY = -transform.localEulerAngles.x;
						rotationY += deltaSpaceWare.y;
						rotationY = ClampRotation(rotationY);

						this.transform.localRotation = Quaternion.Euler(-rotationY, this.transform.localEulerAngles.y, 0f);
						vector_n = this.transform.TransformDirection(vector_n);
						var nextpos = target + vector_n;
						nextpos.y -= hight;

						advancedCamera.Move(nextpos - advancedCamera.transform.position);
					}
				}
				// Resyncs the caches so the smoothing below starts from the orbited orientation
				// instead of pulling back toward the old one.
				ApplyTransform();
			}
		}
		
		ViewerIglooControllerBridge igloo = Singleton<ViewerIglooControllerBridge>.Instance;
		// With igloo mode active, look rotation only continues in the FirstPerson controller
		// state.
		if(igloo.iglooModeIsActive && igloo.IglooController != ViewerIglooControllerBridge.state.FirstPerson)
			return;
		if (axes == RotationAxes.MouseX)
		{
			var cam = aux.UnityHelpers.Camera3d;
			// The 3D camera's world position is sampled before and after the yaw, and
			// advancedCamera is moved by the difference so that turning does not shift the
			// viewpoint.
			var p0 = cam.transform.position;
			rotationX *= Quaternion.Euler(0f, delta.x * (inversionX ? -1 : 1), 0f);
			this.transform.localRotation = Smooth(this.transform.localRotation, rotationX);
			var p1 = cam.transform.position;
			advancedCamera.Move(p0 - p1);
		}
		else
		{
			// Pitch is skipped entirely when VR is forced.
			if (!VRManager.VRForced)
			{
				rotationY += delta.y * (inversionY ? -1 : 1);
				rotationY = ClampRotation(rotationY);

				var a = this.transform.localRotation;
				var b = Quaternion.Euler(-rotationY, this.transform.localEulerAngles.y, 0f);
				this.transform.localRotation = Smooth(a, b);
			}
		}
	}
	
	/// <summary>
	/// Orbits the transform around the navigation pivot, or the world origin when there is no scene
	/// root. Space-mouse input in Camera or Target mode is folded into deltaAngles for orbiting; in
	/// Camera or Helicopter mode it also turns the view in place at the end, so Camera mode takes
	/// both paths.
	/// </summary>
	void UpdateNonGameMode()
	{
		var target = Vector3.zero;
		if(Scene.vimRoot != null)
			target = Scene.vimRoot.navigatePivot;
		var vector_n = this.transform.position - target;
		vector_n = this.transform.InverseTransformDirection (vector_n);

		// connexion 3d space mouse
		if(deltaSpaceWare != Vector2.zero)
		{
			if(advancedCamera.navigateSpaceWareMode == Navigation3dConnexionModeEnum.Camera ||
				advancedCamera.navigateSpaceWareMode == Navigation3dConnexionModeEnum.Target)
			{
				deltaAngles += deltaSpaceWare;
			}
		}

		if (axes == RotationAxes.MouseX)
		{
			// The 0.001 dead zone skips negligible deltas, so the pivot animation is not restarted
			// every frame.
			if (Mathf.Abs(deltaAngles.x) > 0.001f)
			{
				this.transform.localRotation *= Quaternion.Euler(0f, deltaAngles.x, 0f);
				vector_n = this.transform.TransformDirection(vector_n);
				// Unlike game mode, the position is written directly rather than passed through
				// advancedCamera.Move.
				this.transform.position = target + vector_n;

				if(Scene.vimRoot != null)
					Scene.vimRoot.navigatePivot_trayStartAnimate();
			}
			if(currentSettings.NavigationMode == NavigationModeEnum.Naviswork) {
				if(advancedCamera.navigateSubMode == AdvancedCamera.SceneNavigationSubModeEnum.NavisFly) {
					// In NavisFly the yaw follows the normalized mouse offset every frame at 200
					// degrees per second per unit of offset, independent of deltaAngles.
					this.transform.localRotation *= Quaternion.Euler(0f, advancedCamera.normalizedMouseOffset.x * Time.deltaTime * 200f, 0f);
				}
			}
		}
		else if (axes == RotationAxes.MouseY)
		{
			if (Mathf.Abs(deltaAngles.y) > 0.001f)
			{
				float hight = transform.localPosition.y;
				rotationY = -transform.localEulerAngles.x;
				rotationY += deltaAngles.y;
				rotationY = ClampRotation(rotationY);

				transform.localRotation = Quaternion.Euler(-rotationY, transform.localEulerAngles.y, 0f);
				vector_n = transform.TransformDirection(vector_n);
				var nextpos = target + vector_n;
				nextpos.y -= hight;

				advancedCamera.transform.localPosition = nextpos;

				if(Scene.vimRoot != null)
					Scene.vimRoot.navigatePivot_trayStartAnimate();
			}
			// In YawPitchRoll the wheel pitches at 50 degrees per unit: deltaWheel 0.1 lowers
			// rotationY by 5, tilting the view down.
			if(!Mathf.Approximately(deltaWheel, 0) && currentSettings.NavigationMode == NavigationModeEnum.Naviswork) {
				if (advancedCamera.navigateSubMode == AdvancedCamera.SceneNavigationSubModeEnum.YawPitchRoll) {
					rotationY = -transform.localEulerAngles.x;
					rotationY += -deltaWheel * 50;
					rotationY = ClampRotation(rotationY);

					transform.localRotation = Quaternion.Euler(-rotationY, transform.localEulerAngles.y, 0f);
				}
			}
		}
		// connexion 3d space mouse
		if(deltaSpaceWare != Vector2.zero)
		{
			if(advancedCamera.navigateSpaceWareMode == Navigation3dConnexionModeEnum.Camera ||
				advancedCamera.navigateSpaceWareMode == Navigation3dConnexionModeEnum.Helicopter)
			{
				if (axes == RotationAxes.MouseX)
				{
					this.transform.localRotation *= Quaternion.Euler(0f, deltaSpaceWare.x, 0f);
				}
				else
				{
					// Pitches in place without moving around the pivot.
					rotationY = -transform.localEulerAngles.x;
					rotationY += deltaSpaceWare.y;
					rotationY = ClampRotation(rotationY);
					transform.localRotation = Quaternion.Euler(-rotationY, transform.localEulerAngles.y, 0f);

				}	
			}
		}
		
		// set camera transform
		ApplyTransform();
	}

	/// <summary>
	/// Wraps once and then clamps. Local Euler X 350 gives -350, wrapped to 10, which stays inside
	/// [-60, 60]; Euler X 30 gives -30.
	/// </summary>
	private float ClampRotation(float rotationY)
	{
		if (rotationY > 180f)
		{
			rotationY -= 360f;
		}
		else if (rotationY < -180f)
		{
			rotationY += 360f;
		}
		rotationY = Mathf.Clamp(rotationY, minimumY, maximumY);
		return rotationY;
	}

	/// <summary>
	/// Subscriptions are made here, before Start reads the initial values, so no settings change
	/// falls between the two.
	/// </summary>
	void Awake()
	{
		currentSettings.MouseInertiaChanged += RotationInertiaChanged;
		currentSettings.MouseInvertionHorizontalChanged += InvertionHorizontalChanged;
		currentSettings.MouseInvertionVerticalChanged += InvertionVerticalChanged;
		currentSettings.MouseSensitivityChanged += CommonSensitivityChanged;
	}

	private SettingsService settings {
		get { return Singleton<SettingsService>.Instance; }
	}

	private Paramerters currentSettings {
		get { return Singleton<SettingsService>.Instance.CurrentSettings; }
	}


	void Start()
	{
		// Make the rigid body not change rotation
		if (GetComponent<Rigidbody>())
			GetComponent<Rigidbody>().freezeRotation = true;
		
		// Seeds rotationX and rotationY from the transform so the first smoothing step does not
		// swing toward identity.
		ApplyTransform();

		rotationInertia = currentSettings.MouseInertia;
		inversionY = currentSettings.MouseInvertionVertical;
		inversionX = currentSettings.MouseInvertionHorizontal;
		commonSensitivity = currentSettings.MouseSensitivity;
	}

	/// <summary>
	/// Call after changing the rotation from outside; otherwise game-mode smoothing pulls back
	/// toward the stale cached targets.
	/// </summary>
	public void ApplyTransform()
	{
		rotationX = this.transform.localRotation;
		rotationY = -this.transform.localEulerAngles.x;
	}

	/// <summary>
	/// Returns q1 unchanged once it is within the epsilon of q2; otherwise it slerps by deltaTime
	/// over 0.12 s, so at 60 fps t is about 0.139. An inertia of 0 with a positive deltaTime gives
	/// an infinite ratio, which is clamped to 1 and snaps.
	/// </summary>
	Quaternion Smooth( Quaternion q1, Quaternion q2 ) {
		if( Quaternion.Dot( q1, q2 ) > smoothEpsilon )
			return q1;
		float t = Mathf.Clamp( Time.deltaTime / (rotationSensitivity * rotationInertia), 0, 1 );
		return Quaternion.Slerp( q1, q2, t );
	}

	private void RotationInertiaChanged( float value )
	{
		rotationInertia = value;
	}

	private void InvertionVerticalChanged( bool enabled )
	{
		inversionY = enabled;
	}

	private void InvertionHorizontalChanged( bool enabled )
	{
		inversionX = enabled;
	}

	private void CommonSensitivityChanged(float value)
	{
		commonSensitivity = value;
	}
}
