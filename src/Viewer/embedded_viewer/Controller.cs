using application.logic;

namespace embedded_viewer
{
    /// <summary>
    /// What the viewer's built-in document viewer shows: documents of the project (the EMBEDDED_VIEWER
    /// screen) or an issue's attachments (ATTACHMENT_FULL_VIEW); the toolbars follow these flags.
    /// </summary>
    public class Controller
    {
        readonly EventedProperty<bool> isViewingDocs = new EventedProperty<bool>(false);
        readonly EventedProperty<bool> isViewingIssueAttaches = new EventedProperty<bool>(false);

        public IGetEventedProperty<bool> IsViewingDocsProp { get { return isViewingDocs; } }
        public IGetEventedProperty<bool> IsViewingIssueAttachesProp { get { return isViewingIssueAttaches; } }

        public Controller()
        {
            aux.Singleton<FeaturesController>.Instance.CurrentStateChanged += (from, to) =>
            {
                isViewingDocs.Value = to == ScreensEnum.EMBEDDED_VIEWER;
                isViewingIssueAttaches.Value = to == ScreensEnum.ATTACHMENT_FULL_VIEW;
            };
        }
    }
}
