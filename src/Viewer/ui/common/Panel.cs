/*
 * An Animatable panel that slides its Holder between an expanded and a minimized position.
 * Minimized is stored through the base class's original-state hooks, and hideWhenMinimized
 * controls hiding in that state. From and Target swap based on Minimized. Awake names
 * updateHolderPosition as the per-step callback, and each step moves the holder by the change
 * since the last step.
 */
using application.logic;
using UnityEngine;

namespace ui.common
{
  public class Panel : Animatable
  {
    [SerializeField]
    private bool hideWhenMinimized;
    [SerializeField]
    private bool _minimized;
    [SerializeField]
    protected Vector2 expandedPosition;
    [SerializeField]
    protected Vector2 minimizedPosition;
    private Vector2 previousPosition;

    protected override bool HideInOriginalState
    {
      get
      {
        return this.hideWhenMinimized;
      }
    }

    protected override bool _originalState
    {
      get
      {
        return this._minimized;
      }
      set
      {
        this._minimized = value;
      }
    }

    public virtual bool Minimized
    {
      get
      {
        return this.OriginalState;
      }
      set
      {
        this.OriginalState = value;
      }
    }

    protected override void Awake()
    {
      base.Awake();
      this.onUpdateName = "updateHolderPosition";
    }

    protected Vector2 FromPosition
    {
      get
      {
        // When minimized, the animation runs from the expanded position; otherwise it runs from
        // the minimized one.
        return !this.Minimized ? this.minimizedPosition : this.expandedPosition;
      }
    }

    protected Vector2 TargetPosition
    {
      get
      {
        return !this.Minimized ? this.expandedPosition : this.minimizedPosition;
      }
    }

    protected override object From
    {
      get
      {
        return (object) this.FromPosition;
      }
    }

    protected override object Target
    {
      get
      {
        return (object) this.TargetPosition;
      }
    }

    protected override void SetFrom()
    {
      this.Holder.setPosition(this.FromPosition);
      // Records the holder's offset from its base rect, so the first update step moves by the
      // difference from this starting point.
      this.previousPosition = this.Holder.rect.position - this.Holder.baseRect.position;
    }

    protected override void SetTarget()
    {
      this.Holder.setPosition(this.TargetPosition);
    }

    /// <summary>
    /// For example, a recorded offset of (0,0) and a step of (10,0) moves the holder by (10,0). A
    /// following step of (25,0) moves it by (15,0).
    /// </summary>
    public void updateHolderPosition(Vector2 position)
    {
      this.Holder.updatePositionDiff(position - this.previousPosition, false);
      this.previousPosition = this.Holder.rect.position - this.Holder.baseRect.position;
    }

    /// <summary>
    /// Screen changes do not affect this panel.
    /// </summary>
    protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
    {
    }
  }
}
