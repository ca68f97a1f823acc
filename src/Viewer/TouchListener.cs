/*
 * Records touches as per-finger sequences: Began opens a list for its finger, later reports are
 * appended, and Ended or Canceled appends the last one and closes it. Closed sequences remain in
 * sequences until ClearData.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using LitJson;

public class TouchListener : MonoBehaviour
{
	public string dataPath = string.Empty;

	public Color[] fingerColors;

	public bool drawTouches;

	public void OnEnable()
	{
		Events.Subscribe<TouchEvent>(OnTouch);
	}

	public void OnDisable()
	{
		Events.Unsubscribe<TouchEvent>(OnTouch);
	}

	IDictionary<int, IList<TouchInput.Touch>> currentSequences = 
		new Dictionary<int, IList<TouchInput.Touch>>(LitJson.IntComparer.Instance);

	IList<IList<TouchInput.Touch>> sequences = new List<IList<TouchInput.Touch>>();
		

	private void OnTouch(TouchEvent e)
	{
		TouchInput.Touch touch = e.touch;

		// Errors while recording are logged instead of propagating out of the handler.
		try
		{
			if (touch.phase == TouchPhase.Began)
			{
				NewSequence(touch);
			}
			else if (touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled)
			{
				EndSequence(touch);
			}
			else
			{
				UpdateSequence(touch);
			}
		}
		catch (Exception error)
		{
			DebugConsole.Log("{0}", error);
		}
	}

	void NewSequence(TouchInput.Touch touch)
	{
		// A second Began for a finger with an open sequence is ignored.
		if (currentSequences.ContainsKey(touch.fingerId))
		{
			return;
		}

		var sequence = new List<TouchInput.Touch> () {touch};

		currentSequences.Add (touch.fingerId, sequence);
		sequences.Add (sequence);
	}

	void EndSequence(TouchInput.Touch touch)
	{
		IList<TouchInput.Touch> sequence = null;

		if (currentSequences.TryGetValue(touch.fingerId, out sequence))
		{
			sequence.Add (touch);
			currentSequences.Remove (touch.fingerId);
		}
	}

	void UpdateSequence(TouchInput.Touch touch)
	{
		IList<TouchInput.Touch> sequence = null;

		// Reports for fingers without an open sequence are dropped.
		if (currentSequences.TryGetValue(touch.fingerId, out sequence))
		{
			sequence.Add (touch);
		}
	}
		
	public void ClearData()
	{
		sequences.Clear ();
		currentSequences.Clear();
	}
}
