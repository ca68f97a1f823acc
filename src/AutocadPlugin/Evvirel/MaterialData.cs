using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

using Autodesk.AutoCAD.Colors;

using vim;
using vimexp;
using Color = Autodesk.AutoCAD.Colors.Color;

namespace Evvirel
{
    /// <summary>
    /// Scene material built from an entity colour, an explicit colour or an AutoCAD material. Its
    /// Id is hashed from its contents, so equal materials get equal Ids.
    /// </summary>
    public class MaterialDesc : vim.Vimexp2.SceneMaterial
    {
        public MaterialDesc() 
        {
            base.CalculateId();
        }

        public MaterialDesc( Entity ent, Color br_color, ObjectId autocad_matId )
        {
            // With no entity, the supplied colour is used directly. Channels scale from 0..255 to
            // 0..1, so R 128 gives 0.502.
            if ( ent == null && br_color != null )
            {
                data.diffuse_color = new vimexp.Vector3() { x = (float)br_color.ColorValue.R / 255, y = (float)br_color.ColorValue.G / 255, z = (float)br_color.ColorValue.B / 255 };                
            }
            else if ( ent != null )
            {
                if ( ent.Color.IsByAci )
                {
                    Color aciColor = Autodesk.AutoCAD.Colors.Color.FromColorIndex( ColorMethod.ByAci, ent.Color.ColorIndex );
                    data.diffuse_color = new vimexp.Vector3() { x = (float)aciColor.ColorValue.R / 255, y = (float)aciColor.ColorValue.G / 255, z = (float)aciColor.ColorValue.B / 255 };
                }
                else if ( ent.Color.IsByLayer )
                {
                    Color layerColor = Utils.GetColorByLayer( ent, br_color ); ;
                    data.diffuse_color = new vimexp.Vector3() { x = (float)layerColor.ColorValue.R / 255, y = (float)layerColor.ColorValue.G / 255, z = (float)layerColor.ColorValue.B / 255 };
                }
                else if ( ent.Color.IsByColor )
                {
                    data.diffuse_color = new vimexp.Vector3() { x = (float)ent.Color.ColorValue.R / 255, y = (float)ent.Color.ColorValue.G / 255, z = (float)ent.Color.ColorValue.B / 255 };
                }

                // ByBlock is tested outside the chain above. With index 0 and a supplied colour,
                // that colour is used.
                if ( ent.Color.IsByBlock )
                {
                    Color blockColor = Autodesk.AutoCAD.Colors.Color.FromColorIndex( ColorMethod.ByBlock, ent.Color.ColorIndex );
                    if ( ent.Color.ColorIndex == 0 && br_color != null )
                        blockColor = br_color;

                    data.diffuse_color = new vimexp.Vector3() { x = (float)blockColor.ColorValue.R / 255, y = (float)blockColor.ColorValue.G / 255, z = (float)blockColor.ColorValue.B / 255 };
                }
            }            

            // The AutoCAD material is applied after the entity colour so its override and textures
            // win. The Id comes last because it hashes the final values.
            UpdateByExtendedMaterial( autocad_matId );
            SetId();
        }

        public void UpdateByExtendedMaterial(ObjectId matId)
        {
            if ( matId == ObjectId.Null ) 
                return;

            Autodesk.AutoCAD.DatabaseServices.Material acadMaterial = ( Autodesk.AutoCAD.DatabaseServices.Material ) vimexpProject.m_current_scene.current_transaction.GetObject( matId, OpenMode.ForRead );
            data.name = acadMaterial.Name;
            // Opacity 1 gives transparency 0. Opacity 0.25 gives 0.75 and switches material_type
            // to 4.
            data.transparency = 1f - (float)acadMaterial.Opacity.Percentage;
            if (data.transparency > 0f)
                data.material_type = 4;
            data.glossness = (float)(acadMaterial.Reflectivity);
            if ( acadMaterial.Diffuse.Color.Method == Autodesk.AutoCAD.GraphicsInterface.Method.Override )
            {
                data.diffuse_color = new vimexp.Vector3() { x = (float)acadMaterial.Diffuse.Color.Color.Red / 255, y = ( float )acadMaterial.Diffuse.Color.Color.Green / 255, z = (float)acadMaterial.Diffuse.Color.Color.Blue / 255 };
            }
            // The diffuse map's mapper is preferred; the bump mapper is only the fallback.
            if ( acadMaterial.Diffuse.Map != null && acadMaterial.Diffuse.Map.Mapper != null )
            {
                m_mapper = acadMaterial.Diffuse.Map.Mapper;
            }
            else
            {
                if ( acadMaterial.Bump.Mapper != null )
                    m_mapper = acadMaterial.Bump.Mapper;
            }
            data.diffuse_map_id = Textures.GetDiffTexture( acadMaterial );
            data.bump_map_id = Textures.GetBumpTexture( acadMaterial );
            // Whenever a diffuse texture exists, the diffuse colour is forced to white.
            if ( data.diffuse_map_id != System.Guid.Empty )
            {
                data.diffuse_color = new vimexp.Vector3() { x = 1, y = 1, z = 1 };
            }
            if ( data.bump_map_id != System.Guid.Empty )
            {
                data.bumpamount = 0.8f;
            }
            if ( m_mapper != null )
            {
                // Texture scale is the length of the mapper's X and Y axes, so an X axis of length
                // 2 gives scale.x 2.
                data.scale = new vimexp.Vector2() { x = (float)m_mapper.Transform.CoordinateSystem3d.Xaxis.Length, y = (float)m_mapper.Transform.CoordinateSystem3d.Yaxis.Length };
            }
        }

        /// <summary>
        /// Glossness, bumpamount, scale and material_type are not hashed, so materials that differ
        /// only in those share an Id.
        /// </summary>
        public void SetId()
        {
            StringBuilder stringBuilder = new StringBuilder( 0 );
            if ( !string.IsNullOrEmpty( data.name ) )
                stringBuilder.Append( data.name );

            stringBuilder.Append( data.diffuse_color.x );
            stringBuilder.Append( data.diffuse_color.y );
            stringBuilder.Append( data.diffuse_color.z );
            stringBuilder.Append( data.diffuse_map_id );
            stringBuilder.Append( data.bump_map_id );
            stringBuilder.Append( data.roughness );
            stringBuilder.Append( data.transparency );
            stringBuilder.Append( data.offset.x );
            stringBuilder.Append( data.offset.y );
            base.Id = vimexp.Utils.LongToGUID( vim.Hash.Long(stringBuilder.ToString() ), 0UL );
        }

        /// <summary>
        /// Among bodies that have a material, picks the one with the fewest given points inside; on
        /// a tie the later body wins. If none has a material, only the Id is recomputed.
        /// </summary>
        public void TryAecMaterial( Dictionary<Autodesk.Aec.Modeler.Body, ObjectId> bodies, Point3dCollection points )
        {
            if ( bodies == null || bodies.Count == 0 ) return;
            int minPointsCount = 32767;
            ObjectId material_Id_for_export = ObjectId.Null;
            foreach ( KeyValuePair<Autodesk.Aec.Modeler.Body, ObjectId> item in bodies )
            {
                if ( item.Value == ObjectId.Null )
                    continue;
                int pointsCount = PointBelongsToBody( points, item.Key );
                if ( pointsCount > minPointsCount )
                    continue;
                
                minPointsCount = pointsCount;
                material_Id_for_export = item.Value;
            }
            UpdateByExtendedMaterial( material_Id_for_export );
            SetId();
        }

        /// <summary>
        /// Counts only points strictly inside; points on the boundary are not counted.
        /// </summary>
        private int PointBelongsToBody( Point3dCollection points, Autodesk.Aec.Modeler.Body body )
        {
            int inside_points_count = 0;
            foreach ( Point3d point in points )
            {
                if ( body.Contains( point ) == Autodesk.Aec.Modeler.PointInBodyLocation.Inside )
                    ++inside_points_count;
            }
            return inside_points_count;
        }

        public Mapper m_mapper = null; //texture transformation
    }

    class MaterialLinker : vim.Vimexp2.vMaterialLinker
    {
        public MaterialLinker() { }
    }
}
