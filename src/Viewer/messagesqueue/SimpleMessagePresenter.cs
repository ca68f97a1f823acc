/*
 * Presents a plain message whose label and source are localized from the message data, with format
 * arguments applied to the label when there are any.
 */
using aux;

namespace messagesqueue
{
	public class SimpleMessagePresenter : BaseMessagePresenter<SimpleMessage, SimpleMessageView>
	{
		public SimpleMessagePresenter(SimpleMessage data, SimpleMessageView prefab)
			: base(data, prefab)
		{
		}

		protected override string GetLabelText()
		{
			var label = UserText.GetLocalizedString(data.MessageFormat);
			// Without arguments the label is returned unformatted, so any braces in it are not
			// parsed by string.Format.
			if (data.FormatArgs == null || data.FormatArgs.Length == 0)
				return label;

			return string.Format(label, data.FormatArgs);
		}

		protected override string GetSourceText()
		{
			return UserText.GetLocalizedString(data.Source);
		}
	}
	
	public class SimpleMessageView : BaseMessageView
	{
    }
}
