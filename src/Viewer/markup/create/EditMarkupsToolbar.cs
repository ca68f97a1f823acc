using System;
using UnityEngine;

namespace markup.create
{
    /// <summary>
    /// The toolbar of the markup editor: one toggle per drawing tool (the selected one on), undo and
    /// redo, finish and cancel. It reports clicks; the editing mode decides what they do and sets
    /// the tool and the undo/redo availability back.
    /// </summary>
    public class EditMarkupsToolbar : MonoBehaviour
    {
        public enum Tool
        {
            DEFAULT,
            ARROW,
            LINE,
            CALLOUT,
            RECT,
            ELLIPSE,
            TEXT,
            PEN,
            POLYLINE,
            PIN,
            CROP
        }

        /// <summary>One toggle per Tool, in its order.</summary>
        [SerializeField] ui.common.ToggleButton[] toolButtons;
        [SerializeField] ui.common.Element undoButton;
        [SerializeField] ui.common.Element redoButton;
        [SerializeField] ui.common.Element finishButton;
        [SerializeField] ui.common.Element cancelButton;

        public event Action<Tool> OnToolClicked;
        public event Action OnUndoClicked;
        public event Action OnRedoClicked;
        public event Action OnFinishClicked;
        public event Action OnCancelClicked;

        public Tool SelectedTool { get; private set; }

        void Awake()
        {
            if (toolButtons != null)
            {
                for (int i = 0; i < toolButtons.Length; i++)
                {
                    var tool = (Tool)i;
                    toolButtons[i].clickCallback += () => { if (OnToolClicked != null) OnToolClicked(tool); };
                }
            }
            if (undoButton != null)
                undoButton.clickCallback += () => { if (OnUndoClicked != null) OnUndoClicked(); };
            if (redoButton != null)
                redoButton.clickCallback += () => { if (OnRedoClicked != null) OnRedoClicked(); };
            if (finishButton != null)
                finishButton.clickCallback += () => { if (OnFinishClicked != null) OnFinishClicked(); };
            if (cancelButton != null)
                cancelButton.clickCallback += () => { if (OnCancelClicked != null) OnCancelClicked(); };
        }

        public void SetSelectedTool(Tool tool)
        {
            SelectedTool = tool;
            if (toolButtons == null)
                return;
            for (int i = 0; i < toolButtons.Length; i++)
                toolButtons[i].SetState(i == (int)tool);
        }

        /// <summary>Shows or hides a tool (a mode may offer only some).</summary>
        public void SetToolAvailable(Tool tool, bool available)
        {
            if (toolButtons != null && (int)tool < toolButtons.Length)
                toolButtons[(int)tool].setEnabled(available);
        }

        public void SetUndoRedoAvailable(bool undo, bool redo)
        {
            if (undoButton != null)
                undoButton.Interactable = undo;
            if (redoButton != null)
                redoButton.Interactable = redo;
        }
    }
}
