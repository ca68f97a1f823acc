/*
 * Sets the scene descriptor's unit scale and detects whether the active Inventor view is Y-up or
 * Z-up. Both results are static, so each new descriptor overwrites them for every reader.
 */
using System;
using Inventor;
using vim;
using vimexp;
namespace Evvirel
{
    public class SceneDesc : vim.Vimexp2.SceneDescriptor
    {
		public static double m_scale { get; set; }

		static public INV_CoordSystem m_inv_coordinate_System;
        public SceneDesc(ApplicationAddInSite addInSiteObject)
        {
			m_scale = 1;
			// With an active document the units become FEET and m_scale is 100 / 3.2808…;
			// otherwise m_scale is 1 / 3.2808…. The initial value of 1 is always replaced.
			double scale = 3.280839895013123;
			m_scale = 1 / scale;
			if(addInSiteObject.Application.ActiveDocument != null)
			{
				data.units = Units.FEET;
				m_scale = 100 / scale;
			}
            SetCoordinateSystem(addInSiteObject);
        }

       

        static public void SetCoordinateSystem(ApplicationAddInSite addInSiteObject)
        {
			var cmra = addInSiteObject.Application.ActiveView?.Camera;// Warning: Can't be invoked in Apprentice
			if (cmra is null)
			{
				m_inv_coordinate_System = INV_CoordSystem.Z_UP;
				return;
			}
			
            var to_wrold = SheetsInv.MartixToString(cmra.ViewToWorld);

			// Ties go to Z_UP; e.g. up vector (0, 1, 0) gives Y_UP, and (0, 0.7, 0.7) gives Z_UP.
			if(Math.Abs(cmra.UpVector.Z) < Math.Abs(cmra.UpVector.Y)) 
			{
				m_inv_coordinate_System = INV_CoordSystem.Y_UP;
			}
			else 
			{
                m_inv_coordinate_System = INV_CoordSystem.Z_UP;
			}

        }
    }
}
