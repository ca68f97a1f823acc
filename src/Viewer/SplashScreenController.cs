/*
 * Enables or disables a splash screen element and copies that state into the
 * IsSplashSkyboxActivated setting. The State setter acts only on a real change, and Awake moves
 * the state from None to On, so the splash shows at startup.
 */
using UnityEngine;
using settings;

public sealed class SplashScreenController : MonoBehaviour
{
	public static SplashScreenController Instance =>aux.Singleton<SplashScreenController>.Instance;

	private Camera camera3d = null;
	[SerializeField]
	private Behaviour splashScreenElement = null;

	private void Awake()
	{
		State = StateEnum.On;
	}

	public enum StateEnum
	{
		None = -1,
		Off,
		On,
	}

	private StateEnum _state = StateEnum.None;
	private bool orthographicBackup;

	public StateEnum State
	{
		get
		{
			return _state;
		}
		set
		{
			if(_state == value)
			{
				return;
			}
			_state = value;

			if(IsActivated)
			{
				Activate();
			}
			else
			{
				Deactivate();
			}
		}
	}

	public bool IsActivated => State == StateEnum.On;

	private void Activate()
	{
		splashScreenElement.enabled = true;
		
		SettingsService.Instance.CurrentSettings.IsSplashSkyboxActivated.Value = true;
	}

	private void Deactivate()
	{
		splashScreenElement.enabled = false;

		aux.Singleton<SettingsService>.Instance.CurrentSettings.IsSplashSkyboxActivated.Value = false;
	}
}
