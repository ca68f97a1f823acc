using System;
using System.Collections.Generic;
using input2;
using zenrovex.homefolder;
using zenrovex.maingallery;

namespace zenrovex.navhistory
{
	/// <summary>What a history entry opens itself in (the gallery's modes).</summary>
	public interface INavHistoryElementOpener
	{
		void ShowHomeFolder(HomeOpenData openData);
		void ShowMainGallery(BaseOpenData openData);
	}

	/// <summary>One place the gallery showed.</summary>
	public interface INavHistoryElement
	{
		void OpenIn(INavHistoryElementOpener opener);
		/// <summary>Whether the entry shows the same place as another (then it is not added twice).</summary>
		bool IsSame(INavHistoryElement other);
	}

	/// <summary>Back/forward history of the gallery.</summary>
	public interface INavHistory
	{
		INavHistoryElement CurrentElement { get; }
		bool CanGoBack { get; }
		bool CanGoForward { get; }

		event Action OnChanged;
		event Action<INavHistoryElement> OnOpenElementRequested;

		void AddElement(INavHistoryElement element);
		/// <summary>Replaces the current entry (same place, other selection or search).</summary>
		void ReplaceCurrent(INavHistoryElement element);
		void GoBack();
		void GoForward();
		void Clear();
	}

	/// <summary>
	/// A browser-like history: adding an entry drops the entries ahead of the current one; back and
	/// forward move the current entry and ask for it to be opened. The mouse's back/forward buttons
	/// do the same while the gallery takes input.
	/// </summary>
	public class NavigationHistory : INavHistory, IConsumer
	{
		readonly List<INavHistoryElement> elements = new List<INavHistoryElement>();
		int current = -1;
		readonly BrowserKeysConsumer mouseButtons = new BrowserKeysConsumer(BrowserKeysConsumer.Keys.MouseButtons);

		public event Action OnChanged;
		public event Action<INavHistoryElement> OnOpenElementRequested;

		public NavigationHistory()
		{
			mouseButtons.HandleBack += GoBack;
			mouseButtons.HandleForward += GoForward;
		}

		public INavHistoryElement CurrentElement => current >= 0 && current < elements.Count ? elements[current] : null;
		public bool CanGoBack => current > 0;
		public bool CanGoForward => current >= 0 && current < elements.Count - 1;

		public void AddElement(INavHistoryElement element)
		{
			if (element == null)
				return;
			var cur = CurrentElement;
			if (cur != null && cur.IsSame(element))
			{
				elements[current] = element;
				OnChanged?.Invoke();
				return;
			}
			if (current < elements.Count - 1)
				elements.RemoveRange(current + 1, elements.Count - current - 1);
			elements.Add(element);
			current = elements.Count - 1;
			OnChanged?.Invoke();
		}

		public void ReplaceCurrent(INavHistoryElement element)
		{
			if (element == null)
				return;
			if (current < 0)
			{
				AddElement(element);
				return;
			}
			elements[current] = element;
			OnChanged?.Invoke();
		}

		public void GoBack()
		{
			if (!CanGoBack)
				return;
			current--;
			OnChanged?.Invoke();
			OnOpenElementRequested?.Invoke(elements[current]);
		}

		public void GoForward()
		{
			if (!CanGoForward)
				return;
			current++;
			OnChanged?.Invoke();
			OnOpenElementRequested?.Invoke(elements[current]);
		}

		public void Clear()
		{
			elements.Clear();
			current = -1;
			OnChanged?.Invoke();
		}

		public void Consume(IReusableData inputData)
		{
			mouseButtons.Consume(inputData);
		}

		public void Fill(Input2Log log)
		{
			log.Add("Gallery Navigation History");
			mouseButtons.Fill(log);
		}
	}

	/// <summary>The home folder in the history.</summary>
	public class HomeFolderNavHistoryElement : INavHistoryElement
	{
		readonly HomeOpenData openData;

		public HomeFolderNavHistoryElement(HomeOpenData openData = null)
		{
			this.openData = openData;
		}

		public void OpenIn(INavHistoryElementOpener opener)
		{
			opener.ShowHomeFolder(openData ?? new HomeOpenData(null));
		}

		public bool IsSame(INavHistoryElement other)
		{
			return other is HomeFolderNavHistoryElement;
		}
	}

	/// <summary>A folder (or search) of the main gallery in the history.</summary>
	public class MainGalleryNavHistoryElement : INavHistoryElement
	{
		public BaseOpenData OpenData { get; }

		public MainGalleryNavHistoryElement(BaseOpenData openData)
		{
			OpenData = openData;
		}

		public void OpenIn(INavHistoryElementOpener opener)
		{
			opener.ShowMainGallery(OpenData);
		}

		public bool IsSame(INavHistoryElement other)
		{
			var o = other as MainGalleryNavHistoryElement;
			return o != null && o.OpenData != null && OpenData != null && OpenData.GetType() == o.OpenData.GetType() && OpenData.IsSame(o.OpenData);
		}
	}
}
