/*
 * Binds one queue message to a message row view and works out the row height before any view
 * exists. The constructor copies height limits, label style and label width from the prefab. It
 * then gets the subclass's label text and measures it. RefreshView later pushes source, time, read
 * state, severity, text and heights into the bound view. RefreshLocale must run after a language
 * change so the cached text and height match the new strings. Filtering and dismissal go through
 * the wrapped message data.
 */
using ui6;
using UnityEngine;
using aux;
using System;
using vim;

namespace messagesqueue
{
    public abstract class BaseMessagePresenter<DATA, VIEW> : Presenter<VIEW>, IMessagePresenter, IDrawableCustomHeight
        where DATA : IMessage
        where VIEW : BaseMessageView
    {
        /// <summary>
        /// The message this row shows; read state, severity, time and dismissal all go through it.
        /// </summary>
        protected DATA data;

        /// <summary>
        /// Lower limit for the measured label height, read from the prefab once.
        /// </summary>
        float minLabelHeight;
        float otherElementsHeight;

        GUIStyle labelGuiStyle;
        /// <summary>
        /// Width the label wraps at when measuring; it is set only in the constructor, so
        /// RefreshHeight always measures against the prefab width.
        /// </summary>
        float labelWidth;
        private float labelHeight;

        private string labelText;
        public float height { get; private set; }

        public Severity Severity => data.Severity;

        public Guid Guid => data.Guid;

        public BaseMessagePresenter(DATA data, VIEW prefab)
            : base(prefab)
        {
            minLabelHeight = prefab.minLabelHeight;
            otherElementsHeight = prefab.otherElementsHeight;

            labelGuiStyle = prefab.GetLabelStyle();
            labelWidth = prefab.GetLabelWidth();
            this.data = data;

            RefreshTextAndHeight();
        }

        public void RefreshLocale()
        {
            RefreshTextAndHeight();
            RefreshView();
        }

        /// <summary>
        /// Passes only when both tests pass. An empty filter string skips the text test, and a
        /// severity mask of 0 or ALL skips the severity test. Otherwise the message severity must
        /// share a bit with the mask, e.g. a mask of Warning|Error rejects an Info message.
        /// </summary>
        public bool MatchFilter(string filterString, Severity severityFlags)
        {
            if (!string.IsNullOrEmpty(filterString) && !TypeHelper.ContainsCaseInsensitive(labelText, filterString))
            {
                return false;
            }

            if (severityFlags == 0 || severityFlags == Severity.ALL)
            {
                return true;
            }

            return ((data.Severity & severityFlags) != 0);
        }

        public void TriggerDismissCommand()
        {
            data.TriggerDismissCommand();
        }

        /// <summary>
        /// View may be null, so every view hook checks it first.
        /// </summary>
        protected override void SubscribeForView()
        {
            if (View != null)
            {
                View.OnDismissClick += TriggerDismissCommand;
            }
        }

        protected override void UnsubscribeFromView()
        {
            if (View != null)
            {
                View.OnDismissClick -= TriggerDismissCommand;
            }
        }

        protected override void RefreshView()
        {
            if (View != null)
            {
                View.SetSourceText(GetSourceText());

                View.SetDateTimeText(GetDateTimeText());

                View.SetIsRead(data.IsRead);

                View.SetSeverity(data.Severity);
                View.SetMessageText(labelText);
                // Total height is the label height plus the fixed height of the other elements,
                // the same sum RefreshHeight stores in height.
                View.SetHeights(labelHeight + otherElementsHeight, labelHeight);
            }
        }

        /// <summary>
        /// Formats as local short time, a space, then the local date.
        /// </summary>
        private string GetDateTimeText()
        {
            DateTime localCreated = data.Created;
            string localTime = localCreated.ToLocalTime().ToShortTimeString();
            string localDate = Markers2.GetDateString_ToLocal(localCreated, false, true); ;

            return string.Format("{0} {1}", localTime, localDate);
        }

        protected abstract string GetSourceText();

        protected abstract string GetLabelText();

        private void RefreshTextAndHeight()
        {
            labelText = GetLabelText();
            RefreshHeight();
        }

        /// <summary>
        /// Measures the wrapped label and raises it to the minimum if needed. For example, a
        /// measured 30 with a minimum of 40 becomes 40, and with 60 for the other elements the
        /// height becomes 100.
        /// </summary>
        private void RefreshHeight()
        {
            GUIContent guiContent = new GUIContent(labelText);
            labelHeight = labelGuiStyle.CalcHeight(guiContent, labelWidth);
            if (labelHeight < minLabelHeight)
                labelHeight = minLabelHeight;

            height = labelHeight + otherElementsHeight;
        }
    }
}
