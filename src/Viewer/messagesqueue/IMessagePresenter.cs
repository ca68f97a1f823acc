/*
 * Drawable, filterable message row; MatchFilter takes text plus severity flags such as
 * Warning|Error.
 */
using ui6;

namespace messagesqueue {
	public interface IMessagePresenter : IFilterable, IDrawableCustomHeight {
		Severity Severity { get; }
		System.Guid Guid { get; }
		void RefreshLocale();
		bool MatchFilter(string filterString, Severity severityFlags);
		void TriggerDismissCommand();
	}
}
