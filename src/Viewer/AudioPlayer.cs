using UnityEngine;

/// <summary>
/// The application's sounds through one AudioSource: the clip of a movie being played (Play, Pause,
/// Stop) and the short signals of a screenshot and of a new issue message. Instance is the player of
/// the scene once it woke (null before).
/// </summary>
[RequireComponent(typeof(AudioSource))]
public class AudioPlayer : MonoBehaviour
{
	[SerializeField] private AudioClip screenShotSound = null;
	[SerializeField] private AudioClip newMessageSound = null;

	private AudioSource source;

	public static AudioPlayer Instance { get; private set; }

	private AudioSource Source
	{
		get
		{
			if (source == null)
			{
				source = GetComponent<AudioSource>();
				if (source == null)
					source = gameObject.AddComponent<AudioSource>();
			}
			return source;
		}
	}

	private void Awake()
	{
		Instance = this;
	}

	private void OnDestroy()
	{
		if (Instance == this)
			Instance = null;
	}

	/// <summary>The clip of the source; setting it stops what is playing.</summary>
	public AudioClip Clip
	{
		get { return Source.clip; }
		set
		{
			Source.Stop();
			Source.clip = value;
		}
	}

	/// <summary>Plays the clip from where it was paused (from its start when it is another clip).</summary>
	public void Play(AudioClip clip)
	{
		if (Source.clip != clip)
			Clip = clip;
		if (clip != null)
			Source.Play();
	}

	public void Pause()
	{
		Source.Pause();
	}

	public void Stop()
	{
		Source.Stop();
	}

	public void PlayScreenShot()
	{
		if (screenShotSound != null)
			Source.PlayOneShot(screenShotSound);
	}

	public void PlayNewMessage()
	{
		if (newMessageSound != null)
			Source.PlayOneShot(newMessageSound);
	}
}
