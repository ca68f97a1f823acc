/*
 * A popup menu that lists spelling suggestions for one word, plus an action item that adds the
 * word to the dictionary or removes it. Show stores the word, the suggestions (given ids from 0 in
 * order) and both actions, makes the menu visible, and adds a one-shot observer. When the menu
 * next hides, that observer passes newWord to the finalizer and unsubscribes. newWord is the
 * chosen suggestion, the original word after the action item, or null when the menu is dismissed
 * by Escape or an outside click. Visibility changes only set a repaint flag, and Update runs
 * Repaint at most once per frame.
 */
using System;
using System.Collections.Generic;
using iGUI;
using input2;
using ui.common;
using UnityEngine;
using UnityEngine.UI;
using ui5;

namespace ui
{
	public sealed class SuggesionContextMenu : MonoBehaviour, IToggleConsumer, IConsumer
	{
		[Header("Common")]
		[SerializeField]
		private Area panel = null;
		[SerializeField]
		private Area extraMenuGroup = null;
		[SerializeField]
		private Element borderElement;
		[SerializeField]
		private Element actionElement;
		[Header("Suggesion")]
		[SerializeField]
		private DynamicRadioGroup suggesionGroup;
		/// <summary>
		/// Replaced on each Show by half the line height plus 3; a line height of 20 gives 13.
		/// </summary>
		private float gap = 15f;
		private bool _isVisible = false;
		private bool _doesNeedRepaint = false;
		private string newWord;
		private Action addAction;
		private Action removeAction;
		private Action<string> finilizer;
		private Vector2 initialPosition;
		private Area holder;
		private List<TriggerData> triggers;
		private EventedProperty<bool> VisibleProp = new EventedProperty<bool>();

		private class SuggesionWrapper : IUnique<ulong>, INamed
		{
			public ulong Id { get; private set; }
			public string Title { get; private set; }

			public SuggesionWrapper(ulong id, string title)
			{
				Id = id;
				Title = title;
			}
		}

		public event Action IsVisibleChanged;

		public bool IsVisible
		{
			get
			{
				return _isVisible;
			}
			set
			{
				if(_isVisible == value)
				{
					return;
				}
				_isVisible = value;
				VisibleProp.Value = _isVisible;

				IsVisibleChanged?.Invoke();

				FireRepaintRequest();
			}
		}

		private IList<IUnique<UInt64>> models;
		private string word;
		private bool wordIsCorrect;

		private void FireRepaintRequest()
		{
			_doesNeedRepaint = true;
		}

		private  void Repaint()
		{
			holder.enabled = IsVisible;

			string title =
				!wordIsCorrect
					? string.Format(aux.UserText.GetLocalizedString("Add '{0}' to dictionary"), word)
					: string.Format(aux.UserText.GetLocalizedString("Remove '{0}' from dictionary"), word);

			actionElement.Title = title;
			
			Vector2 size = EstimateMenuSize(suggesionGroup, title);

			// The border is shown only when the estimated height exceeds 44.
			borderElement.enabled = (size.y > 44f);

			Vector2 position = AdoptScreenPosition(initialPosition, size);

			Rect rect = new Rect(position, size);
			panel.setPositionAndSize(rect);

			if(IsVisible)
			{
				suggesionGroup.FireRefreshRequest();
			}
			else
			{
				suggesionGroup.ResetView();
			}
		}

		private static IList<IUnique<UInt64>> GenerateSuggesionList(ICollection<string> suggesions)
		{
			List<IUnique<UInt64>> result = new List<IUnique<UInt64>>();
			if((suggesions == null) || (suggesions.Count == 0))
			{
				return result;
			}
			// Ids run from 0 in list order, so a clicked id is also the index into models.
			UInt64 id = 0;
			foreach(string suggesion in suggesions)
			{
				var w = new SuggesionWrapper(id++, suggesion);
				result.Add(w);
			}
			return result;
		}

		public static SuggesionContextMenu Instance => aux.Singleton<SuggesionContextMenu>.Instance;

		private void Awake()
		{
			holder = GetComponent<Area>();
			InitHotkeys();
		}

		private void Start()
		{
			// The initial visibility comes from the Area's enabled state.
			IsVisible = holder.enabled;
			VisibleProp.Value = IsVisible;
			iGUIHelper.RegisterMsg(VisibleProp, true, null);

			suggesionGroup.OnItemWasClicked += id =>
			{
				if((id < 0) || (id >= models?.Count))
				{
					return;
				}
				SuggesionWrapper suggesion = models[(int) id] as SuggesionWrapper;
				// newWord is set before hiding, so the finalizer receives the chosen suggestion.
				newWord = suggesion.Title;
				IsVisible = false;
			};

			actionElement.clickCallback += () =>
			{
				// Hiding runs the finalizer at once with the original word, so the dictionary add
				// or remove below happens after the finalizer.
				newWord = word;
				IsVisible = false;
				if(!wordIsCorrect)
				{
					addAction?.Invoke();
				}
				else
				{
					removeAction?.Invoke();
				}
			};

			suggesionGroup.Holder.OnExternalClick += () =>
			{
				IsVisible = false;
			};
			FireRepaintRequest();
		}

		private void Update()
		{
			if(_doesNeedRepaint)
			{
				Repaint();
				_doesNeedRepaint = false;
			}
		}

		public void Show(Vector2 initialPosition, float lineHight, string word, bool isCorrect, ICollection<string>suggesions, Action addAction, Action removeAction, Action<string> finilizer)
		{
			// A popup that is still open is dismissed first, so its own finalizer runs once.
			IsVisible = false;
			this.word = word;
			gap = lineHight * 0.5f + 3f;
			models = GenerateSuggesionList(suggesions);
			wordIsCorrect = isCorrect;
			suggesionGroup.Models = models;
			newWord = null;
			this.addAction = addAction;
			this.removeAction = removeAction;
			this.initialPosition = initialPosition;
			IsVisible = true;

			// Declared before it is assigned so the lambda can remove itself after its single
			// call.
			Action visibilityObserver = null;
			visibilityObserver = () =>
			{
				if(!IsVisible)
				{
					finilizer?.Invoke(newWord);
					IsVisibleChanged -= visibilityObserver;
				}
			};
			IsVisibleChanged += visibilityObserver;

			FireRepaintRequest();
		}

		private Vector2 AdoptScreenPosition(Vector2 initialPosition, Vector2 size)
		{
			Vector2 position = initialPosition;
			// The menu is first placed gap below the anchor and then moved so it stays on screen.
			position.y += gap;
			Rect rect = new Rect(position, size);

			if(rect.xMax > aux.UnityHelpers.NativeScreenWidth)
			{
				position.x = aux.UnityHelpers.NativeScreenWidth - size.x;
			}
			// If the menu would go past the screen height, or would cover the anchor, it flips
			// above. For an anchor at y 700 with height 150, gap 13 and a screen height of 768, it
			// goes to 700 - 150 - 13 = 537.
			if(rect.yMax > aux.UnityHelpers.NativeScreenHeight || rect.Contains(initialPosition))
			{
				position.y = initialPosition.y - size.y - gap;
			}
			return position;
		}

		private Vector2 EstimateMenuSize(DynamicRadioGroup group, string actionElementTitle)
		{
			float width = group.EstimateWidth();
			width = Mathf.Max(width, actionElement.EstimateWidth(actionElementTitle));
			float height = group.EstimateHeight();
			// Padding of 10 is added only when the suggestion list has some height.
			if(height > 0f)
			{
				height += 10;
			}

			height += extraMenuGroup.rect.height;
			return new Vector2(width, height);
		}

		bool IToggleConsumer.IsActive => IsVisible;

		void IConsumer.Consume(IReusableData inputData)
		{
			// After the hotkey triggers run, all remaining input is consumed, so it does not reach
			// other consumers while the menu is active.
			Strategy.Consume(inputData, triggers);

			inputData.ConsumeAllData();
		}

		void IConsumer.Fill(Input2Log log)
		{
			log.Add("Suggesion popup");
			TriggerData.Fill(log, triggers, true);
		}

		private void InitHotkeys()
		{
			triggers = new List<TriggerData>
			{
				new TriggerData("Hide menu", () => { IsVisible = false; },
								new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter))
			};
		}
	}
}
