using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using ICSharpCode.SharpZipLib.Zip;

using UnityEngine;

using Newtonsoft.Json;

using ralveto;

/// <summary>
/// A recorded camera tour with sound. Dispose releases what it holds.
/// </summary>
public interface TrackingModel : IDisposable
{
	Project.Track ProjectPresentTrack { get; }

	MemoryStream Preview { get; }
	Texture2D PreviewAsTexture { get; }
	/// <summary>
	/// A coroutine that passes the full-size preview to handler when it is done.
	/// </summary>
	IEnumerator GetFullSizePreview(Action<Texture2D> handler);

	string Name { get; }

	string SoundFileName { get; set; }
	string SoundFilePath { get; }
	
	int FramesCount { get; }

	/// <summary>
	/// Serialises the frames together with the given sound name.
	/// </summary>
	string GetFramesAsJSON(string SoundForPlay);

	bool isLoaded { get; }

	/// <summary>
	/// Проделать подготовительную работу, до старта проигрывания путем вычисления
	/// действий кадров и сэмплов звука
	/// </summary>
	void SetFrames(Project.Track presentTrack);
	/// <summary>
	/// An asynchronous form of SetFrames. onFinish runs once the frames are ready.
	/// </summary>
	void SetFramesAcync(Project.Track presentTrack, Action onFinish);

	/// <summary>
	/// Вычислить состояние камеры и сэмплы звука в указанный момент времени
	/// </summary>
	/// <param name="time">Время, для которого необходи вычислить состояние</param>
	/// <returns></returns>
	Frame CalculateFrame(double time);

	/// <summary>
	/// Maps a time in seconds to a frame index. That index can then be used with GetFrame.
	/// </summary>
	int GetFrameNumber(double time);

	Frame GetFrame(int frameNumber);

	Frame GetFrame(double time);
    
    List<Frame> GetFrames();

    /// <summary>
    /// Adds a frame using the given frame rate.
    /// </summary>
    void AddFrame(double framerate);

	/// <summary>
	/// A coroutine that reports whether the preview was made.
	/// </summary>
	IEnumerator MakePreview(Action<bool> success);

    double Timer { get; }
}


/// <summary>
/// Проигрыватель трека
/// </summary>
public interface TrackingViewPlayer
{
	/// <summary>
	/// Playback events. OnRewind passes the new position.
	/// </summary>
	event Action OnClose;
	event Action OnPlay;
	event Action OnStop;
	event Action OnPause;
	event Action<float> OnRewind;

	bool Visible { get; set; }

	/// <summary>
	/// Play is true while playback is running.
	/// </summary>
	bool Play { get; set; }
	/// <summary>
	/// Called when playback reaches the end.
	/// </summary>
	void OnPlayFinished();
	void SetPlay(bool value);
	
	/// <summary>
	/// Текущее время трека в секундах
	/// </summary>
	double PlaybackTime { get; set; }

	/// <summary>
	/// Оствшееся время трека
	/// </summary>
	double RemainTime { get; set; }
}
