/*
 * Collects touch events into pending queues and applies them once per Update to a list of live
 * touch points that the Gesture components on the same object consume. OnTouch filters each event
 * by screen state, drag locks, the controlled rectangle and UI focus, queues it as began, moved or
 * ended, and also ends any tracked finger the platform no longer reports. Update applies the
 * queues in the order began, moved, ended, notifying gestures and the public multi-touch events.
 * Touches that pass the filters also reach the base single-finger handling unless
 * ProcessThroughHierarchy is set and a gesture recognized them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using aux;
using UnityEngine;

public class MultiTouchController : TouchController
{
	/// <summary>
	/// Inverse of INCH_TO_CM, 1 / 2.54.
	/// </summary>
	public const float CM_TO_INCH = 0.3937007874015748f;
	public const float INCH_TO_CM = 2.54f;

	/// <summary>
	/// Example: a 254 dpi screen gives 254 × 0.3937 ≈ 100 dots per centimeter.
	/// </summary>
	public static float DotsPerCentimeter => Screen.dpi * CM_TO_INCH;

	/// <summary>
	/// Starts with an empty handler so OnTouch can raise it without a null check.
	/// </summary>
	public event Action<int> OnTouchCountChanged = a =>
	{
	};

	public bool ProcessThroughHierarchy = false;

	/// <summary>
	/// Filled in Start and ordered by executionID; that order decides which gesture
	/// RecognizeTouches finds first.
	/// </summary>
	private List<Gesture> gestures = new List<Gesture>();
	/// <summary>
	/// Fingers whose Began passed the filters and have not yet ended; lets such a finger finish
	/// after the controller turns inactive.
	/// </summary>
	private readonly HashSet<int> touchIds = new HashSet<int>();

	private readonly List<TouchInput.Touch> currentTouches = new List<TouchInput.Touch>();
	private int touchCount;

	/// <summary>
	/// Never active while the markup editor is shown; on the scene screen only when not opened with
	/// a screenshot; always on the ruler, section cut, track recorder and 3D stamps screens;
	/// otherwise never.
	/// </summary>
	public virtual bool ControllerIsActive()
	{
		if (LSingleton<MarkupEditor>.Instance.Visible)
		{
			return false;
		}

		switch (Singleton<application.logic.FeaturesController>.Instance.CurrentState)
		{
			case application.logic.ScreensEnum.SCENE_SCREEN:
				return !Singleton<ui.screens.SceneScreen>.Instance.OpenedWithScreenshot();

			case application.logic.ScreensEnum.RULER_SCREEN:
			case application.logic.ScreensEnum.SECTION_CUT:
			case application.logic.ScreensEnum.TRACK_RECORDER_SCREEN:
			case application.logic.ScreensEnum.STAMPS_3D_SCREEN:
				return true;
		}

		return false;
	}

	protected override bool IsActiveOverUIElement => false;

	protected override void OnTouch(TouchEvent e)
	{
		// A tracked finger missing from this list has lifted without its end being seen, so the
		// loops below queue an end for it.
		currentTouches.Clear();
		for (int i = 0; i < TouchInput.touchCount; i++)
		{
			TouchInput.Touch current = TouchInput.GetTouch(i);
			if (current.phase != TouchPhase.Ended && current.phase != TouchPhase.Canceled)
			{
				currentTouches.Add(current);
			}
		}

		foreach (TouchInput.Touch tch in touchPoints)
		{
			if (!currentTouches.Exists(t => t.fingerId == tch.fingerId))
			{
				OnEndedTouch(tch);
			}
		}

		foreach (TouchInput.Touch tch in touchesBegan)
		{
			if (!currentTouches.Exists(t => t.fingerId == tch.fingerId))
			{
				OnEndedTouch(tch);
			}
		}

		foreach (KeyValuePair<int, TouchInput.Touch> tch in touchesMoved)
		{
			if (!currentTouches.Exists(t => t.fingerId == tch.Value.fingerId))
			{
				OnEndedTouch(tch.Value);
			}
		}

		foreach (TouchInput.Touch tch in reallyMoved)
		{
			if (!currentTouches.Exists(t => t.fingerId == tch.fingerId))
			{
				OnEndedTouch(tch);
			}
		}

		foreach (Gesture gesture in gestures)
		{
			foreach (TouchInput.Touch tch in gesture.activeTouches)
			{
				if (!currentTouches.Exists(t => t.fingerId == tch.fingerId))
				{
					OnEndedTouch(tch);
				}
			}
		}

		bool controllerIsActive = ControllerIsActive();

		// Dragging a ruler, section plane or section box, or a navigation-blocking stamps mode,
		// disables handling even on an active screen.
		if (RulerWindow.IsDragging() || Singleton<SectionPlaneModel>.Instance.IsDragging() ||
		    Singleton<SectionBoxModel>.Instance.IsDragging() || LSingleton<StampsMode3D>.Instance.BlocksNavigation())
		{
			controllerIsActive = false;
		}

		TouchInput.Touch touch = e.touch;
		// While inactive, only an Ended phase for a finger in touchIds gets through, so a gesture
		// begun while active can still close.
		if (!controllerIsActive)
		{
			if (touch.phase != TouchPhase.Ended)
			{
				return;
			}
			if (!touchIds.Contains(touch.fingerId))
			{
				return;
			}
		}
		// Moved and Stationary phases are not position-checked.
		if ((touch.phase == TouchPhase.Began || touch.phase == TouchPhase.Ended) && !IsInTouchedRect(touch.position))
		{
			return;
		}
		if (touch.phase == TouchPhase.Began && !IsActiveOverUIElement && UIHelper.IsAnyElementFocusedOrHovered)
		{
			return;
		}

		bool processed = false;
		switch (touch.phase)
		{
			case TouchPhase.Began:
				// A repeated Began for a known finger means its end was missed: the stored touch
				// is flushed as ended at once so touchPoints holds no stale entry.
				if (touchIds.Contains(touch.fingerId))
				{
					if (idToTouch.ContainsKey(touch.fingerId))
					{
						touchesEnded.Add(idToTouch[touch.fingerId]);
						updateEnded();
					}
				}
				else
				{
					touchIds.Add(touch.fingerId);
				}

				processed = OnBeganTouch(touch);
				break;
			case TouchPhase.Ended:
			case TouchPhase.Canceled:
				if (touchIds.Contains(touch.fingerId))
				{
					touchIds.Remove(touch.fingerId);
					OnEndedTouch(touch);
				}
				break;
			case TouchPhase.Moved:
			case TouchPhase.Stationary:
				processed = OnMovedTouch(touch);
				break;
		}

		if (touchCount != touchPoints.Count)
		{
			touchCount = touchPoints.Count;
			OnTouchCountChanged(touchCount);
		}

		// processed is true only when a gesture recognized the queued touches in OnBeganTouch or
		// OnMovedTouch.
		if (ProcessThroughHierarchy && processed)
		{
			return;
		}

		base.OnTouch(e);
	}

	void LogStatus(string header)
	{
		StringBuilder sb = new StringBuilder();
		sb.AppendLine(header);

		sb.AppendLine(string.Format("TouchPoints count: {0} ", touchPoints.Count));
		sb.AppendLine(string.Format("idToTouch count: {0} ", idToTouch.Count));
		sb.AppendLine(string.Format("touchesBegan count: {0} ", touchesBegan.Count));
		sb.AppendLine(string.Format("touchesMoved count: {0} ", touchesMoved.Count));
		sb.AppendLine(string.Format("touchesEnded count: {0} ", touchesEnded.Count));

		Debug.Log(sb.ToString());
	}

	/// <summary>
	/// The invokers are raised from the update methods with copies of the queues, so handlers may
	/// keep the list after it is cleared.
	/// </summary>
	public event EventHandler<MultiTouchEventArgs> TouchesBegan
	{
		add { touchesBeganInvoker += value; }
		remove { touchesBeganInvoker -= value; }
	}

	public event EventHandler<MultiTouchEventArgs> TouchesMoved
	{
		add { touchesMovedInvoker += value; }
		remove { touchesMovedInvoker -= value; }
	}

	public event EventHandler<MultiTouchEventArgs> TouchesEnded
	{
		add { touchesEndedInvoker += value; }
		remove { touchesEndedInvoker -= value; }
	}

	public event EventHandler<MultiTouchEventArgs> TouchesCancelled
	{
		add { touchesCancelledInvoker += value; }
		remove { touchesCancelledInvoker -= value; }
	}

	/// <summary>
	/// Touches down after the last flush; their stored objects receive new positions in
	/// updateMoved.
	/// </summary>
	protected List<TouchInput.Touch> touchPoints = new List<TouchInput.Touch>();
	private readonly Dictionary<int, TouchInput.Touch> idToTouch = new Dictionary<int, TouchInput.Touch>();

	private readonly List<TouchInput.Touch> touchesBegan = new List<TouchInput.Touch>();
	private readonly Dictionary<int, TouchInput.Touch> touchesMoved = new Dictionary<int, TouchInput.Touch>();
	private readonly List<TouchInput.Touch> touchesEnded = new List<TouchInput.Touch>();
	private readonly List<TouchInput.Touch> reallyMoved = new List<TouchInput.Touch>();


	private EventHandler<MultiTouchEventArgs> touchesBeganInvoker;
	private EventHandler<MultiTouchEventArgs> touchesMovedInvoker;
	private EventHandler<MultiTouchEventArgs> touchesEndedInvoker;
	private EventHandler<MultiTouchEventArgs> touchesCancelledInvoker;
 

	protected override void Start()
	{
		base.Start();
		gestures = GetComponents<Gesture>().OrderBy(o => o.executionID).ToList();
	}

	protected override void Update()
	{
		base.Update();
		UpdateTouchPoints();
	}

	private void UpdateTouchPoints()
	{
		bool processed;
		// Began is flushed before moved, so a touch that begins and moves in one frame is in
		// touchPoints before its move is matched.
		lock (touchesBegan)
		{
			processed = updateBegan();
		}

		lock (touchesMoved)
		{
			processed |= updateMoved();
		}

		lock (touchesEnded)
		{
			processed |= updateEnded();
		}
	}

	private bool updateBegan()
	{
		if (touchesBegan.Count > 0)
		{
			foreach (TouchInput.Touch tch in touchesBegan)
			{
				touchPoints.Add(tch);
				// A later Began for the same finger overwrites the earlier entry.
				if (idToTouch.TryGetValue(tch.fingerId, out TouchInput.Touch t))
				{
					idToTouch[tch.fingerId] = tch;
				}
				else
				{
					idToTouch.Add(tch.fingerId, tch);
				}
			}

			GesturesTouchesBegan(new List<TouchInput.Touch>(touchesBegan));

			if (touchesBeganInvoker != null)
			{
				touchesBeganInvoker(this, new MultiTouchEventArgs(new List<TouchInput.Touch>(touchesBegan)));
			}

			touchesBegan.Clear();
			return true;
		}

		return false;
	}

	private bool updateMoved()
	{
		if (touchesMoved.Count > 0)
		{
			reallyMoved.Clear();
			// A queued position is copied only when it differs, so a Stationary report does not
			// count as movement.
			foreach (TouchInput.Touch touch in touchPoints)
			{
				if (touchesMoved.ContainsKey(touch.fingerId))
				{
					Vector2 position = touchesMoved[touch.fingerId].Position;
					if (position != touch.Position)
					{
						touch.Position = position;
						reallyMoved.Add(touch);
					}
				}

				if (touchesBegan.Contains(touch))
				{
					reallyMoved.Add(touch);
				}
			}

			// Gestures hear of movement only when a position changed, but TouchesMoved subscribers
			// get every touch point whenever a move was queued.
			if (reallyMoved.Count > 0)
			{
				GesturesTouchesMoved(new List<TouchInput.Touch>(touchPoints));
			}

			if (touchesMovedInvoker != null)
			{
				touchesMovedInvoker(this, new MultiTouchEventArgs(new List<TouchInput.Touch>(touchPoints)));
			}

			touchesMoved.Clear();
			return touchPoints.Count > 0;
		}

		return false;
	}

	private bool updateEnded()
	{
		if (touchesEnded.Count > 0)
		{
			// Every gesture receives TouchesEnded, whether or not it recognizes the list.
			foreach (TouchInput.Touch tch in touchesEnded)
			{
				idToTouch.Remove(tch.fingerId);
				touchPoints.Remove(tch);
			}

			GesturesTouchesEnded(new List<TouchInput.Touch>(touchesEnded));


			if (touchesEndedInvoker != null)
			{
				touchesEndedInvoker(this, new MultiTouchEventArgs(new List<TouchInput.Touch>(touchesEnded)));
			}

			touchesEnded.Clear();
			return true;
		}

		return false;
	}

	private bool OnBeganTouch(TouchInput.Touch touch)
	{
		lock (touchesBegan)
		{
			touchesBegan.Add(touch);
			if (RecognizeTouches(touchesBegan))
			{
				return true;
			}

			return false;
		}
	}

	void OnStationaryTouch(TouchInput.Touch touch)
	{
	}

	private bool OnMovedTouch(TouchInput.Touch touch)
	{
		lock (touchesMoved)
		{
			// Only the latest report per finger is kept until the next flush; recognition runs
			// against touchPoints, not the move queue.
			if (touchesMoved.TryGetValue(touch.fingerId, out TouchInput.Touch t))
			{
				touchesMoved[touch.fingerId] = touch;
			}
			else
			{
				touchesMoved.Add(touch.fingerId, touch);
			}

			if (RecognizeTouches(touchPoints))
			{
				return true;
			}

			return false;
		}
	}


	private bool OnEndedTouch(TouchInput.Touch endedTouch)
	{
		lock (touchesEnded)
		{
			// Falls back to touches not yet flushed from touchesBegan; a finger found in neither
			// was never registered and is ignored.
			if (!idToTouch.TryGetValue(endedTouch.fingerId, out TouchInput.Touch tch))
			{
				foreach (TouchInput.Touch t in touchesBegan)
				{
					if (t.fingerId == endedTouch.fingerId)
					{
						tch = t;
						break;
					}
				}

				if (tch == null)
				{
					return false;
				}
			}

			// Queuing the stored instance as well lets updateEnded remove the object actually held
			// in touchPoints.
			touchesEnded.Add(tch);
			touchesEnded.Add(endedTouch);

			if (RecognizeTouches(touchesEnded))
			{
				return true;
			}

			return false;
		}
	}

	/// <summary>
	/// Stops at the first gesture, in executionID order, that recognizes the list.
	/// </summary>
	private bool RecognizeTouches(List<TouchInput.Touch> touches)
	{
		foreach (Gesture gesture in gestures)
		{
			if (gesture.IsRecognized(touches))
			{
				return true;
			}
		}

		return false;
	}

	private bool GesturesTouchesBegan(List<TouchInput.Touch> touches)
	{
		foreach (Gesture gesture in gestures)
		{
			if (gesture.IsRecognized(touches))
			{
				gesture.TouchesBegan(touches);
			}
		}

		return false;
	}

	private bool GesturesTouchesMoved(List<TouchInput.Touch> touches)
	{
		foreach (Gesture gesture in gestures)
		{
			if (gesture.IsRecognized(touches))
			{
				gesture.TouchesMoved(touches);
			}
		}

		return false;
	}

	private bool GesturesTouchesEnded(List<TouchInput.Touch> touches)
	{
		foreach (Gesture gesture in gestures)
		{
			gesture.TouchesEnded(touches);
		}

		return true;
	}

	private Gesture activeGesture;
}
