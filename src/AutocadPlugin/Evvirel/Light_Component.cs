#region Namespaces

using System;


using Autodesk.AutoCAD.ApplicationServices;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Interop;
using Autodesk.AutoCAD.Interop.Common;

using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;

using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.PlottingServices;

#if !ACAD2017
#endif 

#endregion

namespace Evvirel
{
    class Light_Component : vim.Vimexp2.vLight_Component
    {
      public Light_Component(Autodesk.AutoCAD.DatabaseServices.Light aLight)
      {
        data.position = new vimexp.Vector3d();
        data.rotation = new vimexp.Matrix3x3() { m00 = 1.0f, m01 = 0.0f, m02 = 0.0f, m10 = 0.0f, m11 = 1.0f, m12 = 0.0f, m20 = 0f, m21 = 0f, m22 = 1f };
        data.intensity = (float)aLight.Intensity;
        Autodesk.AutoCAD.Colors.Color color = aLight.ResultingColor();
        if (color.IsByAci)
        {
          color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, color.ColorIndex);
        }
        data.color = new vimexp.Vector3() { x = (float)color.ColorValue.R / 255, y = (float)color.ColorValue.G / 255, z = (float)color.ColorValue.B / 255 };

        data.color_temperature = (int)aLight.LampColorTemp;
        if (aLight.LightType == Autodesk.AutoCAD.GraphicsInterface.DrawableType.SpotLight)
        {
          data.light_type = vimexp.Component.LightType.SPOT_LIGHT;
          data.spot_angle = (float)aLight.HotspotAngle;

          Autodesk.AutoCAD.Geometry.Vector3d dir = aLight.TargetLocation - aLight.Position;
          dir = dir.GetNormal();
          SetRotationByDir(new Vector3d(dir.X, dir.Z, -dir.Y));
        }
        else if (aLight.LightType == Autodesk.AutoCAD.GraphicsInterface.DrawableType.PointLight)
        {
          data.light_type = vimexp.Component.LightType.POINT_LIGHT;
        }
        else if (aLight.LightType == Autodesk.AutoCAD.GraphicsInterface.DrawableType.DistantLight)
        {
          data.light_type = vimexp.Component.LightType.DIRECTIONAL_LIGHT;
        }
        GuidCalculate();
      }
      
      void GuidCalculate()
      {
        System.Text.StringBuilder strGUID = new System.Text.StringBuilder();
        strGUID.Append(data.color.x);
        strGUID.Append(data.color.y);
        strGUID.Append(data.color.z);
        strGUID.Append(data.light_type);
        strGUID.Append(data.spot_angle);
        
        Id = vimexp.Utils.LongToGUID(vim.Hash.Long(strGUID.ToString()));
      }
      public void SetRotationByDir(Vector3d dir)
      {
        Vector3d rt, up;

        if (Math.Abs(dir.Y) < 1)
        {
          rt = dir.CrossProduct(new Vector3d(0, 1, 0));
          rt = rt.GetNormal();
          up = rt.CrossProduct(dir);
          up = up.GetNormal();
        }
        else
        {
          rt = new Vector3d(0, 0, 1);
          up = new Vector3d(1, 0, 0);
        }
        data.rotation = new vimexp.Matrix3x3() { m00 = (float)dir.X, m01 = (float)rt.X, m02 = (float)up.X, m10 = (float)dir.Y, m11 = (float)rt.Y, m12 = (float)up.Y, m20 = (float)dir.Z, m21 = (float)rt.Z, m22 = (float)up.Z };
      }
    }
}
