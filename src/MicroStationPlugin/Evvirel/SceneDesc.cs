using System;
using Bentley.DgnPlatformNET;

namespace Evvirel
{
    /// <summary>The scene's description from the active model (the Bentley flavour): its storage unit and units of resolution.</summary>
    public class SceneDesc : vim.Vimexp2.SceneDescriptor
    {
        /// <summary>Units of resolution per storage unit: the mesh points are divided by it.</summary>
        public double m_UorPerStorage;

        public SceneDesc(DgnModel model)
        {
            ModelInfo info = model.GetModelInfo();
            m_UorPerStorage = info.UorPerStorage;
            data.units = UnitsOf(Utils.UnitsToScale(info.GetStorageUnit()));
        }

        /// <summary>The scene unit of storage units per metre (1 m, 100 cm, 1000 mm, 3.28 ft, 39.37 in, 0.001 km); metres when none fits.</summary>
        static vimexp.Units UnitsOf(double perMetre)
        {
            Func<double, bool> near = v => Math.Abs(perMetre - v) < v * 1e-6;
            if (near(100)) return vimexp.Units.CENTIMETERS;
            if (near(1000)) return vimexp.Units.MILLIMETERS;
            if (near(1 / 0.3048)) return vimexp.Units.FEET;
            if (near(1 / 0.0254)) return vimexp.Units.INCHES;
            if (near(0.001)) return vimexp.Units.KILOMETERS;
            return vimexp.Units.METERS;
        }
    }
}
