/*
 * An Area that shows a preview texture and plays a movie fetched from a URL, with sound routed
 * through the AudioPlayer singleton. Play drives the flow. With no movie, it starts a cached
 * download through Web. The download callback loads the local file with WWW in LoadAsync, assigns
 * Movie and calls Play again. With a ready movie, Play toggles between playing and pausing and
 * starts CheckMovieEnd, which restores the big play button and raises OnStopped when playback
 * ends. Showing the progress element hides the big play button. Stop cancels any pending download
 * or load as well as playback.
 */
using amazon.lib;
using aux;
using iGUI;
using System;
using System.Collections;
using ralveto;
using UnityEngine;

namespace ui.common
{
  [RequireComponent(typeof (AudioSource))]
  public sealed class MovieElement : Area
  {
    /// <summary>
    /// Shows the download percentage as its title. Its enabled flag is what IsProgressVisible
    /// reports.
    /// </summary>
    [SerializeField]
    private Element progress;
    [SerializeField]
    private Area bigPlayPauseButton;
    [SerializeField]
    private string _movieUrl;
    [SerializeField]
    private string _previewUrl;
    [NonSerialized]
    private MovieTexture _movie;
    [SerializeField]
    private Texture Preview;
    /// <summary>
    /// A public field, unlike the other notifications, so it can be assigned or cleared directly.
    /// </summary>
    public System.Action OnPlayed;
    /// <summary>
    /// Non-null while CheckMovieEnd runs. This keeps Play from starting a second checker.
    /// </summary>
    private Coroutine checkerCoroutine;
    public event System.Action OnStopped;
    private bool _isPaused;
    public event System.Action OnPaused;
    [SerializeField]
    private bool autoStart;
    /// <summary>
    /// Non-null from Download until the download callback, so Stop and Download can cancel the
    /// request.
    /// </summary>
    private ProgressAsyncInterface asyncDownloader;
    private Coroutine loadCoroutine;

    public string MovieUrl
    {
      get
      {
        return this._movieUrl;
      }
      // While visible, a new URL stops and drops the current movie; while hidden, the old movie is
      // kept until Refresh. With autoStart, dropping the movie fires OnMoviewChanged, whose
      // handler calls Play, which then downloads the new URL right away.
      set
      {
        if (this._movieUrl == value)
          return;
        this._movieUrl = value;
        if (!this.Visible)
          return;
        this.RefreshMovie();
      }
    }

    public string PreviewUrl
    {
      get
      {
        return this._previewUrl;
      }
      // A new preview is requested only while visible; otherwise Refresh must be called later.
      set
      {
        if (this._previewUrl == value)
          return;
        this._previewUrl = value;
        if (!this.Visible)
          return;
        this.RefreshPreview();
      }
    }

    public MovieTexture Movie
    {
      get
      {
        return this._movie;
      }
      private set
      {
        if (this._movie == value)
          return;
        // Replacing or clearing a movie first detaches the AudioPlayer clip. Setting the same
        // value does nothing and raises no event.
        if (this._movie != null)
          Singleton<AudioPlayer>.Instance.Clip = null;
        this._movie = value;
        if (this.OnMoviewChanged == null)
          return;
        this.OnMoviewChanged();
      }
    }

    public event System.Action OnMoviewChanged;

    private Texture ActiveTexture
    {
      get
      {
        // The movie is drawn while playing or paused, nothing while progress is shown, and the
        // preview otherwise.
        if (this.IsPlaying || this.IsPaused)
          return (Texture) this.Movie;
        return !this.IsProgressVisible ? this.Preview : (Texture) null;
      }
    }

    public void Play()
    {
      if (this.Movie == null)
      {
        this.Download(this.MovieUrl);
      }
      else
      {
        // A movie that is not ready yet makes the call do nothing.
        if (!this.Movie.isReadyToPlay)
          return;
        if (this.Movie.isPlaying)
        {
          this.Pause();
        }
        else
        {
          // When the movie is not paused, Stop rewinds it so playback restarts from the beginning;
          // a paused movie resumes where it was.
          if (!this.IsPaused)
            this.Movie.Stop();
          this.Movie.Play();
          if (this.Movie.audioClip != null)
            Singleton<AudioPlayer>.Instance.Play(this.Movie.audioClip);
          else
            Singleton<AudioPlayer>.Instance.Stop();
          this.IsBigPlayButtonVisible = false;
          this.IsPaused = false;
          if (this.checkerCoroutine == null)
            this.checkerCoroutine = this.StartCoroutine(this.CheckMovieEnd());
          if (this.OnPlayed == null)
            return;
          this.OnPlayed();
        }
      }
    }

    private void ResetCheckerCoroutine()
    {
      this.checkerCoroutine = null;
    }

    private IEnumerator CheckMovieEnd()
    {
      // The disposer clears checkerCoroutine when the iterator finishes. If the movie is not
      // playing at the start, the yield break also skips the button reset and OnStopped.
      using (new ActionDisposer(new System.Action(this.ResetCheckerCoroutine)))
      {
        if (this.Movie == null || !this.Movie.isPlaying)
          yield break;
        WaitForEndOfFrame pause = new WaitForEndOfFrame();
        // Polls once per frame until the movie is neither playing nor paused.
        while (this.IsPaused || this.IsPlaying)
          yield return pause;
      }
      this.IsBigPlayButtonVisible = true;
      this.IsPaused = false;
      if (this.OnStopped != null)
        this.OnStopped();
    }

    public void Stop()
    {
      // Cancels a pending download and then a running file load before stopping playback.
      if (this.asyncDownloader != null)
      {
        this.ResetAsyncDownloader();
        this.IsProgressVisible = false;
      }
      if (this.loadCoroutine != null)
      {
        this.StopCoroutine(this.loadCoroutine);
        this.loadCoroutine = null;
      }
      // OnStopped is raised only when a movie was actually playing or paused. Stop clears
      // checkerCoroutine itself after stopping the coroutine.
      if (!(this.Movie == null) && (this.IsPlaying || this.IsPaused))
      {
        this.Movie.Stop();
        Singleton<AudioPlayer>.Instance.Stop();
        this.IsBigPlayButtonVisible = true;
        if (this.checkerCoroutine != null)
        {
          this.StopCoroutine(this.checkerCoroutine);
          this.ResetCheckerCoroutine();
        }
        this.IsPaused = false;
        if (this.OnStopped == null)
          return;
        this.OnStopped();
      }
    }

    public bool IsPaused
    {
      get
      {
        // Reports true only while a movie exists, is not playing, and the flag is set.
        return this.Movie != null && !this.Movie.isPlaying && this._isPaused;
      }
      private set
      {
        if (this._isPaused == value)
          return;
        // A true value is refused while there is no movie or it is still playing.
        if (this.Movie == null || this.Movie.isPlaying)
          value = false;
        this._isPaused = value;
      }
    }

    public void Pause()
    {
      if (this.Movie == null)
        return;
      this.Movie.Pause();
      Singleton<AudioPlayer>.Instance.Pause();
      // Set after Movie.Pause, so that the setter, which refuses true while the movie reports
      // playing, can store it.
      this.IsPaused = true;
      if (this.OnPaused == null)
        return;
      this.OnPaused();
    }

    public bool IsPlaying
    {
      get
      {
        if (!(this.Movie == null))
          return this.Movie.isPlaying;
        return false;
      }
    }

    protected override void Start()
    {
      base.Start();
      this.OnMoviewChanged += new System.Action(this.MovieChangedHandler);
      if (this.autoStart)
      {
        // With autoStart, enabling the element plays the movie and disabling it stops the movie.
        this.enableCallback += (iGUIEventCallback) (_ => this.Play());
        this.disableCallback += (iGUIEventCallback) (_ => this.Stop());
      }
      // A click always goes through Play, which toggles pause when the movie is playing.
      this.clickCallback += new System.Action(this.Play);
    }

    private void MovieChangedHandler()
    {
      if (!this.autoStart)
        return;
      this.Play();
    }

    private void Download(string url)
    {
      // Any earlier load or download is cancelled first. An empty URL then leaves nothing running
      // and the progress element hidden.
      if (this.loadCoroutine != null)
      {
        this.StopCoroutine(this.loadCoroutine);
        this.IsProgressVisible = false;
      }
      if (this.asyncDownloader != null)
      {
        this.ResetAsyncDownloader();
        this.IsProgressVisible = false;
      }
      if (string.IsNullOrEmpty(url))
        return;
      this.IsProgressVisible = true;
      // Download progress is reported to UpdateProgress.
      this.asyncDownloader = new ProgressAsync(new System.Action<ProgressAsyncInterface>(this.UpdateProgress), true);
      Web.RequestCachedDowloadUrl(url, new System.Action<Result, string>(this.RequestCachedDowloadUrlAnswer), true, this.asyncDownloader);
    }

    private void UpdateProgress(ProgressAsyncInterface value)
    {
      // For example, 0.456 gives 45, shown as "45%". A value of 0 formats as "%" because the "##"
      // pattern prints nothing for zero.
      int percent = Mathf.FloorToInt(value.Get() * 100f);
      this.progress.Title = string.Format("{0:##}%", percent);
    }

    private void RequestCachedDowloadUrlAnswer(Result result, string path)
    {
      this.asyncDownloader = null;
      if (result != Result.Success || string.IsNullOrEmpty(path))
      {
        this.IsProgressVisible = false;
        this.ResetMovie();
        // ErrorFileSize1 drops the movie silently. Any other failure logs the error and reports a
        // user-facing message.
        if (result == Result.ErrorFileSize1)
          return;
        Debug.LogError((object) ("Error while downloading: " + this.MovieUrl + ", result: " + (object) result));
        Trace.Error(string.Format(UserText.CantDownloadVideo, this.MovieUrl));
      }
      else
      {
        Debug.Log((object) ("async download of '" + this.MovieUrl + "' completed to: " + path));
        // If the element is hidden when the download finishes, no load starts, so the next Play
        // downloads again.
        if (!this.Visible)
        {
          this.IsProgressVisible = false;
        }
        else
        {
          this.loadCoroutine = this.StartCoroutine(this.LoadAsync(path));
        }
      }
    }

    private void ResetMovie()
    {
      this.Movie = null;
    }

    private void ResetAsyncDownloader()
    {
      if (this.asyncDownloader != null)
        this.asyncDownloader.CancelRequest();
      this.asyncDownloader = null;
    }

    private void ResetLoadCoroutine()
    {
      this.loadCoroutine = null;
    }

    private IEnumerator LoadAsync(string url)
    {
      // The disposer clears loadCoroutine when loading finishes.
      using (new ActionDisposer(new System.Action(this.ResetLoadCoroutine)))
      {
        // Waits one frame before opening the file.
        yield return 0.0f;
        string str = ProjectHelper.ToUri(url);
        using (WWW www = new WWW(str))
        {
          this.IsProgressVisible = true;
          while (!www.isDone)
            yield return www.progress;
          bool success = string.IsNullOrEmpty(www.error);
          // With autoStart, assigning Movie already calls Play through MovieChangedHandler. The
          // IsPlaying check keeps the second Play from toggling playback to pause.
          this.Movie = success ? www.GetMovieTexture() : (MovieTexture) null;
          this.IsProgressVisible = false;
          if (success && !this.IsPlaying)
            this.Play();
        }
      }
    }

    protected override void EventDispatcher(EventType eventTypeForControl)
    {
      base.EventDispatcher(eventTypeForControl);
      if (!this.Visible)
        return;
      switch (eventTypeForControl)
      {
        case EventType.Repaint:
          Texture activeTexture = this.ActiveTexture;
          if (!(activeTexture != (Texture) null))
            break;
          // The active texture is letterboxed into the rect with ScaleToFit.
          GUI.DrawTexture(this.rect, activeTexture, ScaleMode.ScaleToFit);
          break;
      }
    }

    public void Refresh()
    {
      this.RefreshPreview();
      this.RefreshMovie();
    }

    private void RefreshMovie()
    {
      this.Stop();
      this.ResetMovie();
    }

    private void RefreshPreview()
    {
      // The progress element is shown only if the big play button was showing, and the callback
      // hides it once the preview texture arrives.
      System.Action<Texture> callback = (System.Action<Texture>) (texture =>
      {
        this.Preview = texture;
        this.IsProgressVisible = false;
      });
      this.IsProgressVisible = this.IsBigPlayButtonVisible;
      TextureCache.Request(this.PreviewUrl, true, FilterMode.Trilinear, callback);
    }

    public bool IsProgressVisible
    {
      get
      {
        return this.progress.enabled;
      }
      private set
      {
        if (this.IsProgressVisible == value)
          return;
        // Showing progress hides the big play button, and hiding progress asks for the button
        // back.
        this.progress.setEnabled(value);
        this.IsBigPlayButtonVisible = !this.IsProgressVisible;
      }
    }

    public bool IsBigPlayButtonVisible
    {
      get
      {
        return this.bigPlayPauseButton.enabled;
      }
      private set
      {
        if (this.IsBigPlayButtonVisible == value)
          return;
        // The button stays hidden while the movie plays, even when true is requested.
        bool showButton = value && !this.IsPlaying;
        this.bigPlayPauseButton.setEnabled(showButton);
      }
    }
  }
}
