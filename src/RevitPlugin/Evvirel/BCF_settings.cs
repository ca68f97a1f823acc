
/*
 * Plain data holder with two public fields and no logic; nothing here reads or checks them.
 */
using static ralveto.Utils;


using System.Web.Script.Serialization;

using Autodesk.Revit.UI;

namespace Evvirel
{
	public class BCF_settings
	{
		public double BCFSectionBoxSizeMultiplicator;
		public bool IsUseCameraPosiontFromBCFEnabled;
	}
}
