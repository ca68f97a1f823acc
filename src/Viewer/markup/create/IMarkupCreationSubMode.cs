/*
 * Contract for one markup-creation tool: Tick, Close, mouse and gesture handlers taking Vector2
 * positions, paste from clipboard data and the selected markup. Every handler except Drag and
 * FinishDrag returns a bool.
 */
using UnityEngine;
namespace markup.create {
	public interface IMarkupCreationSubMode {
		void HandleDeletingMarkupViaHistory(IEditableMarkup shape);
		void Tick();
		void Close();
		bool Click(Vector2 mouse);
		bool DoubleClick(Vector2 mouse);
		bool Hover(Vector2 mouse);
		bool DragStart(Vector2 mouseFrom, Vector2 delta);
		void FinishDrag();
		void Drag(Vector2 mouseFrom, Vector2 delta);
		bool BlockMouseDown(Vector2 mouse);
		bool Press(Vector2 mouse);
		bool Wheel(Vector2 center, float value);
		bool ZoomGesture(Vector2 center, float value);
		IEditableMarkup PasteMarkup(IRawData clipboardMarkup);
		IEditableMarkup GetSelectedMarkup();
	}
}
