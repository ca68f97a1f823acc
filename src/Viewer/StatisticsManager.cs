using aux;
using System;
using System.Collections;
using UnityEngine;
using amazon.lib.v2;
using application.logic;
using ralveto;
using vib.stats;
using amazon.lib;
using DorviLin;
using @async;

/// <summary>
/// Менеджер статистики: начинает сессию и отправляет накопленную статистику.
/// </summary>
sealed class StatisticsManager : MonoBehaviour
{
	/// <summary>
	/// Ключ в PlayerPrefs, используемый для хранения идентификатора 
	/// клиента сервиса статистики
	/// </summary>
	const string deviceIdKey = "ProjectStatisctic.DeviceIdKey";

	/// <summary>
	/// На паузе?
	/// </summary>
	bool paused;

	/// <summary>
	/// Интервал между последовательными попытками отправки сообщения
	/// в случае каких либо проблем при отправке сообщения по сети 
	/// </summary>
	float sendingRequestInterval = 5f;


	/// <summary>
	/// Интервал через который автоматически будут записываться сообщения
	/// </summary>
	[SerializeField]
	float autoSendInterval = 120f;

	/// <summary>
	/// Признак необходимости автоматически записывать сообщения.
	/// </summary>
	[SerializeField]
	bool autoSend;

	/// <summary>
	/// Current time (in seconds)
	/// </summary>
	float currentTime;

	/// <summary>
	/// Сопрограмма, выполняющая начало сессии или отправку накопленной статистики
	/// </summary>
	Coroutine coroutine;

	public event Action OnQuittingApplication;
	void Start()
	{
		// свойство RevisionControl.ReadDeviceIdFunc определяет способ чтения
		// идентификатора клиента сервиса статистики. Переопределяем его таким
		// образом, чтобы для хранения идентификатора использовался PlayerPrefs
		amazon.lib.v2.RevisionControl.ReadDeviceIdFunc +=
				() =>
				{
					// An empty string is returned when no id has been stored yet under
					// deviceIdKey.
					return PlayerPrefs.GetString(deviceIdKey, string.Empty);
				};

		// аналогично для свойства RevisionControl.WriteDeviceIdFunc, указывающего
		// как сохранять идентификатор клиента сервиса статистики
		amazon.lib.v2.RevisionControl.WriteDeviceIdFunc +=
				(key) =>
				{
					PlayerPrefs.SetString(deviceIdKey, key);
				};

		// Если это консолидированный билд, то на этом конфигурирование можно прервать.
		if (config.StartupSettings.IsBinaryConsolidated)
			return;

		// Registered only for non-consolidated builds, so OnAppQuit never runs in a consolidated
		// build.
		Singleton<ApplicationQuitter>.Instance.OnQuit += this.OnAppQuit;

		// устанавливаем функцию для сбора информации о системе
		ralveto.Utils.GetHardwareInfo = () =>
		{
			var res = Statistics.CollectSystemInfo();
			Debug.LogFormat("CollectSystemInfo done{0}", DateTime.Now.TimeOfDay);
			return res;
		};
		// перед началом сессии прочитаем и сохраним идентификатор устройства
		ralveto.Utils.SystemInfo info;
		RevisionControl.TryReadDeviceId(out info);
		// Starting at autoSendInterval delays the first automatic send by a full interval, for
		// example 120 seconds.
		currentTime = autoSendInterval;
		// Вести запись статистики(начинать сессию записи).
		var c = StartSession(() =>
		{
			coroutine = null;
		});
		// Holding the coroutine blocks CanSendStatistic until the session start finishes and the
		// finish action clears the field.
		coroutine = StartCoroutine(c);
	}

	IEnumerator StartSession(Action finishAction)
	{
		// The disposer runs finishAction on any exit, including when the coroutine is stopped
		// early.
		using (new ActionDisposer(finishAction))
		{
			// Polls once per second, because the session is started only after the viewer and its
			// uploader app exist.
			while (ViewerMaster.instance == null || ViewerMaster.instance.CurrentUploaderApp == null)
				yield return new WaitForSeconds(1);
			Result res = RevisionControl.StatsSessionStart(null);
			Debug.LogFormat("session was stated: {0}", res);
		}
	}

	void Update()
	{
		AutoSend();
	}

	void OnApplicationPause(bool _paused)
	{
		// Repeated notifications with the same state are ignored, so a send starts only on a
		// transition into pause.
		if (paused == _paused)
			return;
		Debug.LogWarningFormat("OnApplicationPause: {0} => {1}", paused, _paused);
		paused = _paused;
		// Nothing is sent on resume; statistics are sent only when the app becomes paused.
		if (!paused)
			return;
		if (!CanSendStatistic)
			return;

		var c = SendStatistic(() =>
		{
			currentTime = autoSendInterval;
			coroutine = null;
		});
		coroutine = StartCoroutine(c);
	}

	bool CanSendStatistic
	{
		get
		{
			// Sending is refused while another coroutine runs, while the scene screen is shown in
			// navigation mode, or while InputHelper reports the application as active.
			return coroutine == null
					&& (!NavigationManager.IsThisNavigationMode || Singleton<application.logic.FeaturesController>.Instance.CurrentState != ScreensEnum.SCENE_SCREEN)
					&& !InputHelper.IsApplicationActive;
		}
	}

	public void OnAppQuit()
	{
		// A quit during an active coroutine sends nothing, which avoids starting a second send.
		if (coroutine != null)
			return;
		if (Singleton<ApplicationQuitter>.Instance.silentQuit)
			return;

		if (OnQuittingApplication != null)
			OnQuittingApplication.Invoke();

		// On quit the data is sent synchronously through Action(), since coroutines cannot finish
		// while the app is quitting.
		var data = Statistics.SerializeStatistic();
		Debug.LogFormat("Collected statistic:{0}", data);
		var s = new SendStatisticActionProcess(data);
		s.Action();

	}

	// методы
	bool AutoSend()
	{
		if (!autoSend)
			return false;

		// The timer keeps running down while sending is blocked, so a send starts on the first
		// frame it becomes allowed.
		currentTime -= Time.deltaTime;

		if (!CanSendStatistic || Statistics.IsStatisticsEmpty)
			return false;

		if (currentTime < 0)
		{
			// Start sending statistic
			var c = SendStatistic(() =>
			{
				currentTime = autoSendInterval;
				coroutine = null;
			});
			coroutine = StartCoroutine(c);
		}
		// True means a send is allowed this frame, even if the timer has not expired yet.
		return true;
	}


	/// <summary>
	/// Отправляет накопленную статистику на сервер, если это возможно
	/// При неудаче пытается повторить отправку если возникли какие-либо проблемы,
	/// например, с доступом в сеть
	/// </summary>
	IEnumerator SendStatistic(Action finishAction)
	{
		using (new ActionDisposer(finishAction))
		{
			var data = Statistics.SerializeStatistic();
			var sent = Statistics.CountStatistic();
			Debug.LogFormat("Collected statistic:{0}", data);
			// Empty statistics end the coroutine, but the disposer still resets the timer and
			// clears the coroutine.
			if (string.IsNullOrEmpty(data))
				yield break;

			var process = new SendStatisticActionProcess(data);
			process.Activate();

			while (!process.IsCompleted)
			{
				yield return new WaitForEndOfFrame();
			}

			var res = process.Result.res;
			// Statistics are cleared only on success; on failure the data is kept and sent again
			// on the next attempt.
			if (res == Result.OK)
			{
				Debug.Log("ProjectStatistic : Sending completed successfully");
				// Сообщения были успешно переданы, и мы в праве очистить отправленные
				// сообщения; собранные во время отправки остаются
				Statistics.ClearStatistic(sent);
			}
			else
			{
				Debug.LogErrorFormat("During sending statistic error happend: {0}", res);
			}
		}
	}
}
