/*
 * Gives the info panel's side editors a shared base: the container's enabled flag is the open
 * state, the interface Refresh and Clear route to Show and ClearEditor, and input is ignored. For
 * editors choosing one value from a list, Awake pairs each value from GetValues with its element
 * from GetOption, and ShowOptions marks the options for given data. Clicks go through Pick or
 * PickNone to Return, which stores the choice and calls the data's OnReturn.
 */
using input2;
using iGUI;
using UnityEngine;

namespace info
{
    /// <summary>
    /// Common part of the side-panel editors of the info panel: a container shown while the editor
    /// is open, the data it was opened with, and no hotkeys of its own.
    /// </summary>
    public abstract class GUIMarkerEditBase<DATA> : MonoBehaviour, iEditInfo, IToggleVisibilty, IToggleConsumer, IConsumer, IRefreshableBy<DATA>, IClearable
    {
        [SerializeField] protected iGUIElement container;

        /// <summary>
        /// With no container the editor is never open, and ToggleVisible does nothing then.
        /// </summary>
        public bool IsOpen()
        {
            return container != null && container.enabled;
        }

        public virtual void ToggleVisible(bool visible)
        {
            if (container != null)
                container.setEnabled(visible);
        }

        /// <summary>
        /// The editor never reports itself active, and Consume and Fill ignore input, so it has no
        /// hotkeys of its own.
        /// </summary>
        bool IToggleConsumer.IsActive { get { return false; } }

        void IConsumer.Consume(IReusableData inputData) { }

        void IConsumer.Fill(Input2Log log) { }

        void IRefreshableBy<DATA>.Refresh(DATA data)
        {
            Show(data);
        }

        void IClearable.Clear()
        {
            ClearEditor();
        }

        protected abstract void Show(DATA data);

        protected abstract void ClearEditor();

        /// <summary>
        /// The click's element argument is dropped, and a null button gets no handler.
        /// </summary>
        protected static void Subscribe(iGUIElement button, System.Action action)
        {
            if (button != null)
                button.clickCallback += e => action();
        }
    }

    /// <summary>
    /// An editor picking one value of a list of options (status, priority, colour, yes/no). A
    /// click on an option returns it; the "none" option (offered to multi-edit) returns null, which
    /// means no change.
    /// </summary>
    public abstract class GUIMarkerEditOptions<VALUE, DATA> : GUIMarkerEditBase<DATA> where VALUE : struct
    {
        public struct OptionsData
        {
            public RefNullable<VALUE> toSelect;
            public bool canSelectNone;
            public System.Predicate<VALUE> isAllowed;
            public System.Action<RefNullable<VALUE>> OnReturn;
        }

        [System.Serializable]
        public class Option
        {
            public iGUIElement button;
            public iGUILabel label;
        }

        [SerializeField] protected Option noneOption;
        [SerializeField] protected Color selectedColor = new Color(0.75f, 0.85f, 1f);

        /// <summary>
        /// Holds the last ShowOptions data; Return overwrites its toSelect and ClearEditor resets
        /// it.
        /// </summary>
        private OptionsData data;
        private readonly System.Collections.Generic.List<VALUE> values = new System.Collections.Generic.List<VALUE>();
        private System.Collections.Generic.List<Option> options;

        /// <summary>The values in display order, each with its option element.</summary>
        protected abstract System.Collections.Generic.List<VALUE> GetValues();
        protected abstract Option GetOption(int index);
        protected abstract string GetCaption(VALUE value);

        public RefNullable<VALUE> Selected { get { return data.toSelect; } }

        protected virtual void Awake()
        {
            values.AddRange(GetValues());
            options = new System.Collections.Generic.List<Option>();
            // options ends parallel to values, and its entries may be null. Each pass copies the
            // value into a local, so each click handler picks its own value rather than the shared
            // loop index.
            for (int i = 0; i < values.Count; i++)
            {
                var option = GetOption(i);
                options.Add(option);
                var value = values[i];
                if (option != null)
                    Subscribe(option.button, () => Pick(value));
            }
            if (noneOption != null)
                Subscribe(noneOption.button, PickNone);
        }

        protected void ShowOptions(OptionsData newData)
        {
            data = newData;
            // Before Awake, values is empty and nothing is drawn. Options the predicate rejects
            // turn passive, and the one equal to toSelect gets selectedColor.
            for (int i = 0; i < values.Count; i++)
            {
                var option = options[i];
                if (option == null)
                    continue;
                bool allowed = data.isAllowed == null || data.isAllowed(values[i]);
                bool selected = data.toSelect != null && data.toSelect.Value.Equals(values[i]);
                if (option.label != null)
                    option.label.label.text = GetCaption(values[i]);
                if (option.button != null)
                {
                    option.button.setPassive(!allowed);
                    option.button.setBackgroundColor(selected ? selectedColor : Color.white);
                }
            }
            // The none option is enabled only when the data allows it, and it is highlighted while
            // nothing is selected.
            if (noneOption != null && noneOption.button != null)
            {
                noneOption.button.setEnabled(data.canSelectNone);
                noneOption.button.setBackgroundColor(data.toSelect == null ? selectedColor : Color.white);
            }
        }

        public void Pick(VALUE value)
        {
            // Pick is public, so it checks the predicate itself; a rejected value returns nothing.
            if (data.isAllowed != null && !data.isAllowed(value))
                return;
            Return(new RefNullable<VALUE>(value));
        }

        public void PickNone()
        {
            if (data.canSelectNone)
                Return(null);
        }

        /// <summary>
        /// The choice is stored first, so Selected already reports it inside OnReturn.
        /// </summary>
        private void Return(RefNullable<VALUE> value)
        {
            data.toSelect = value;
            if (data.OnReturn != null)
                data.OnReturn(value);
        }

        protected override void ClearEditor()
        {
            // After this, PickNone does nothing and Pick only stores values, because OnReturn is
            // null.
            data = new OptionsData();
        }
    }
}
