/*
 * A TextureAnimation that plays its frames forward and then backward. The first and last frames
 * are held for the configured pause intervals, which are padded onto the ping-pong range.
 */
using System;
using UnityEngine;

namespace ui.common
{
  public sealed class PingPongTextureAnimation : TextureAnimation
  {
    [SerializeField]
    private float startPauseInterval;
    [SerializeField]
    private float endPauseInterval;
    [NonSerialized]
    private int startPauseBuffer;
    [NonSerialized]
    private int endPauseBuffer;
    [NonSerialized]
    private int framesCount;

    protected override void Start()
    {
      // Half of each interval is used because the ping-pong value crosses each buffer twice, once
      // going out and once coming back. For example, 2 seconds at 10 fps gives 10 buffer frames.
      this.startPauseBuffer = Convert.ToInt32(this.startPauseInterval * this.framesPerSecond * 0.5f);
      this.endPauseBuffer = Convert.ToInt32(this.endPauseInterval * this.framesPerSecond * 0.5f);
      this.framesCount = this.textures.Length + this.startPauseBuffer + this.endPauseBuffer;
      base.Start();
    }

    protected override int Index
    {
      get
      {
        // The ping-pong value is shifted past the start buffer and clamped, so values inside
        // either buffer hold the first or the last texture.
        return Convert.ToInt32(Mathf.Clamp((float) ((double) Mathf.PingPong(Time.time * this.framesPerSecond, (float) this.framesCount) - (double) this.startPauseBuffer - 1.0), 0.0f, (float) (this.textures.Length - 1)));
      }
    }
  }
}
