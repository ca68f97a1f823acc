/*
 * Gallery item with string id, title and creation DateTime.
 */
using System;

namespace ui.screens.gallery {
	public interface IGalleryData {
		string Id { get; }
		string Title { get; }
		DateTime DateCreated { get; }
	}
}
