/*
 * Defines the Rhino command EvvirelExport, which only opens the EvvirelPanelHost panel beside the
 * Layers panel and returns success.
 */
using System;
using System.Xml.Serialization;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.UI;
using DorviLin;

namespace Evvirel
{
    [System.Runtime.InteropServices.Guid("6c2f3cc1-4cda-4678-b5b4-051d87a95f60")]
    public class EvvirelCommand : Command
    {
        public override string EnglishName {
            get { return "EvvirelExport"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
            Rhino.UI.Panels.OpenPanelAsSibling(typeof(EvvirelPanelHost).GUID, PanelIds.Layers);
            return Result.Success;
        }
    }
}
