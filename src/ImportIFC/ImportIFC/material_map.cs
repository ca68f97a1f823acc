/*
 * Converts IFC material records into scene materials. It offers a fixed pale-blue room material
 * and a converter that picks a colour, derives transparency and glossiness, and then calls
 * CalculateId once data is filled. IFC_Mat_Linker adds nothing to its base linker.
 */
using System;

namespace ImportIFC
{
    public class IFC_Material : vim.Vimexp2.SceneMaterial
    {

        string def_mat_name = "Default material";

        public IFC_Material()
        {
        }

        /// <summary>
        /// With isRoom false, data is left as it is and CalculateId is not called.
        /// </summary>
        public IFC_Material(bool isRoom)
        {
            if (isRoom)
            {
                data.name = "Room";
                data.diffuse_color = new vimexp.Vector3()
                {
                    x = 0.9f,
                    y = 0.9f,
                    z = 1,
                };
                data.transparency = 1.0f;

                CalculateId();
            }
        }

        public IFC_Material(STRUCT_MATERIAL ifcmat, string ifcType)
        {


            // A nonzero ambientColor flag selects the ambient RGB, and otherwise the diffuse RGB
            // is used.
            data.diffuse_color = ((ifcmat.ambientColor > 0) ? new vimexp.Vector3()
            {
                x = ifcmat.ambient.R,
                y = ifcmat.ambient.G,
                z = ifcmat.ambient.B,
            } : new vimexp.Vector3()
            {
                x = ifcmat.diffuse.R,
                y = ifcmat.diffuse.G,
                z = ifcmat.diffuse.B,
            });
            // Lowercasing first lets IfcSpace or IFCSPACE match too, so spaces become fully
            // transparent.
            if (ifcType.ToLower() == "ifcspace")
            {
                data.transparency = 1;
            }
            else
            {
                data.transparency = (ifcmat.transparency >= 0) ? (float)ifcmat.transparency : 0;
            }

            // A transparency of zero, including negatives clamped above, falls back to 1 minus
            // ambient alpha; for example, ambient.A 0.8 gives 0.2.
            if (data.transparency == 0)
            {
                data.transparency = (float)(1 - ifcmat.ambient.A);
            }

            // Shininess in (0,1] is used directly; otherwise the specular RGB length is divided by
            // 2.5, so (1,1,1) gives about 0.69. If neither applies, glossness stays unset.
            if (ifcmat.shininess > 0 && ifcmat.shininess <= 1)
                data.glossness = (float)ifcmat.shininess;
            else if (ifcmat.specularColor > 0)
            {
                data.glossness = (float)Math.Sqrt(new vimexp.Vector3d() { x = (double)ifcmat.specular.R, y = (double)ifcmat.specular.G, z = (double)ifcmat.specular.B }.LenghtSquared) / 2.5f;
            }

            CalculateId();
        }

        public static readonly object balanceLock = new object();
    }

    
  public class IFC_Mat_Linker : vim.Vimexp2.vMaterialLinker
    {
        public IFC_Mat_Linker() { }
    }
}
