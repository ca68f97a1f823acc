/*
 * Opens the property inspector for each kind of markup, one method per shape, and closes it.
 */
namespace markup.create {
	public interface IHasInspectors: IRefreshInspector
	{
		/// <summary>
		/// Arrow and line both take MPArrow, and rect, text and ellipse all take MPRect, so the
		/// method called, not the argument type, picks which inspector opens.
		/// </summary>
		void HandleShowArrow(MPArrow shape, bool dummyInspector, InspectorOpenData openData);
		void HandleShowLine(MPArrow mPArrow, bool dummyInspector, InspectorOpenData openData);
		void HandleShowRect(MPRect mPRect, bool dummyInspector, InspectorOpenData openData);
		void HandleShowText(MPRect shape, bool dummyInspector, InspectorOpenData openData);
		void HandleShowEllipse(MPRect mPRect, bool dummyInspector, InspectorOpenData openData);
		void HandleShowPen(MPPen shape, bool dummyInspector, InspectorOpenData openData);
		void HandleShowPolyline(MPPolyline mPPolyline, bool dummyInspector, InspectorOpenData openData);
		void HandleShowCallout(MPCallout shape, bool dummyInspector, InspectorOpenData openData);
		/// <summary>
		/// The pin and stamp methods have no dummyInspector flag; openData carries the close and
		/// delete callbacks.
		/// </summary>
		void HandleShowRegularPin(PinEditableShape shape, InspectorOpenData openData);
		void HandleShowStampPin(StampEditableShape shape, InspectorOpenData openData);
		void CloseInspector();
	}
}
