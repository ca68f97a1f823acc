#region Namespaces

using System.Windows.Interop;
using System.Xml.Serialization;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;




#endregion

namespace Evvirel
{
  public class MarkersApp
        {

          /// <summary>
          /// Forwards to AutocadToEvvirel.Instance. Commands treat null as not loaded and return
          /// without doing anything.
          /// </summary>
          public static AutocadToEvvirel Instance
          {
            get { return AutocadToEvvirel.Instance; }
          }
        }
}
