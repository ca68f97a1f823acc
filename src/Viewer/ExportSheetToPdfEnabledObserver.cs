/*
 * Exposes the EXPORT_CAMERA_MARKER right from a ProjectRightsObserver as a bool evented property.
 * It starts false and copies the observer's value on each change. Awake must be forwarded to start
 * the observer.
 */
using amazon.lib;
using EvvirelWeb.Vim.Net;
using vim;
using ralveto;
using aux;
using EvvirelWeb;
using network;

public class ExportSheetToPdfEnabledObserver : EventedPropertyGet<bool>
{
	private ProjectRightsObserver rightsObserver = new ProjectRightsObserver(vim.Marker.OP.EXPORT_CAMERA_MARKER);

    public ExportSheetToPdfEnabledObserver() : base(false)
	{		
		rightsObserver.OnChanged += (v) => Refresh();
		Refresh();
	}

	public void Awake()
	{
		rightsObserver.Awake();
    }

	private void Refresh()
	{
		Value = rightsObserver.Value;
	}
}
