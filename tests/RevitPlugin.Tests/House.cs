/*
 * Builds a small Revit project in memory for plugin tests. The constructor creates a project
 * document under the given folder and fills it with a level, a brick material, a wall type and
 * wall, a pendant lamp, a grid line, an active 3D view, and a sheet that shows a plan of the level
 * through a viewport. It then activates the document in the session. The level, wall type and lamp
 * symbol are added first, because later elements take their ids from the objects Doc.Add returns.
 * Box supplies the triangle meshes for the wall and the lamp symbol.
 */
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitPlugin.Tests
{
    /// <summary>A small model as a Revit session holds it: a level, a brick wall, a lamp, a grid, a 3D view and a sheet.</summary>
    public class House
    {
        public readonly UIApplication Session;
        public readonly Document Doc;
        public readonly Wall Wall;
        public readonly Material Brick;
        public readonly View3D View;
        public readonly ViewSheet Sheet;

        public House(UIApplication session, string folder)
        {
            Session = session;
            Doc = session.Application.NewProjectDocument(Path.Combine(folder, "house.rvt"));
            var walls = new Category(BuiltInCategory.OST_Walls, "Walls");
            var levels = new Category(BuiltInCategory.OST_Levels, "Levels");
            var lights = new Category(BuiltInCategory.OST_LightingFixtures, "Lighting Fixtures");

            // The level's box is flat at z = 10 and spans -5 to 15 in x and y, so it covers the
            // wall (0 to 10) and the lamp (4.5 to 5.5).
            var level = Doc.Add(new Level { Name = "Level 1", Elevation = 10, ProjectElevation = 10, Category = levels,
                BoundingBox = new BoundingBoxXYZ { Min = new XYZ(-5, -5, 10), Max = new XYZ(15, 15, 10) } });
            Brick = Doc.Add(new Material { Name = "Brick", Color = new Color(200, 100, 50), MaterialClass = "Masonry" });
            var type = Doc.Add(new WallType { Name = "Generic 200mm", Category = walls, Function = WallFunction.Exterior });
            Wall = Doc.Add(new Wall { Name = "Basic Wall", Category = walls, LevelId = level.Id, TypeId = type.Id });
            Wall.AddParameter(new Parameter("Comments", StorageType.String, "north wall"));
            Wall.AddParameter(new Parameter("Length", StorageType.Double, 10.0, BuiltInParameter.CURVE_ELEM_LENGTH, UnitType.UT_Length));
            // The wall mesh is keyed by Brick's id so it carries that material; it runs 10 along x
            // (matching the Length parameter of 10.0), 1 along y and 8 up z. The bounding box
            // below repeats the same corners.
            Wall.Geometry.Add(new KeyValuePair<ElementId, PolymeshTopology>(Brick.Id, Box(0, 0, 0, 10, 1, 8)));
            Wall.BoundingBox = new BoundingBoxXYZ { Min = new XYZ(0, 0, 0), Max = new XYZ(10, 1, 8) };

            var lampType = Doc.Add(new FamilySymbol { Name = "Pendant", Category = lights });
            // The symbol's mesh is a unit cube centred on the origin, keyed by InvalidElementId,
            // so it names no material.
            lampType.Geometry.Add(new KeyValuePair<ElementId, PolymeshTopology>(ElementId.InvalidElementId, Box(-0.5, -0.5, -0.5, 0.5, 0.5, 0.5)));
            // Translating the unit cube by (5, 5, 7) puts it at 4.5 to 5.5 in x and y and 6.5 to
            // 7.5 in z, which is the bounding box set by hand below.
            var lamp = Doc.Add(new FamilyInstance { Name = "Pendant", Category = lights, Symbol = lampType, TypeId = lampType.Id, LevelId = level.Id,
                Transform = Transform.CreateTranslation(new XYZ(5, 5, 7)), Light = new Autodesk.Revit.DB.Lighting.LightType() });
            lamp.BoundingBox = new BoundingBoxXYZ { Min = new XYZ(4.5, 4.5, 6.5), Max = new XYZ(5.5, 5.5, 7.5) };

            Doc.Add(new Grid { Name = "A", Curve = Line.CreateBound(new XYZ(0, -5, 0), new XYZ(0, 20, 0)) });

            // The origin (30, -30, 30) lies on the view direction (1, -1, 1). The up direction
            // (-1, 1, 2) is perpendicular to it, since -1 - 1 + 2 = 0.
            View = Doc.Add(new View3D { Name = "{3D}", Origin = new XYZ(30, -30, 30), ViewDirection = new XYZ(1, -1, 1).Normalize(), UpDirection = new XYZ(-1, 1, 2).Normalize() });
            Doc.ActiveView = View;
            Doc.Add(new ViewFamilyType { Name = "Sheet", ViewFamily = ViewFamily.Sheet });
            Sheet = Doc.Add(new ViewSheet { Name = "Ground floor", SheetNumber = "A101" });
            var plan = Doc.Add(new ViewPlan { Name = "Level 1", GenLevel = level });
            // The outline is in sheet coordinates, flat at z = 0, from (0.1, 0.1) to (0.5, 0.4).
            Doc.Add(new Viewport { ViewId = plan.Id, SheetId = Sheet.Id, BoxOutline = new Outline(new XYZ(0.1, 0.1, 0), new XYZ(0.5, 0.4, 0)) });
            // Activation comes last, once every element is in the document.
            Session.Activate(Doc);
        }

        /// <summary>The six faces of a box as triangles.</summary>
        public static PolymeshTopology Box(double x0, double y0, double z0, double x1, double y1, double z1)
        {
            // Corner i takes x1, y1 or z1 where bit 0, 1 or 2 of i is set; for example, i = 5
            // (binary 101) is (x1, y0, z1).
            var p = new List<XYZ>();
            for (int i = 0; i < 8; i++)
                p.Add(new XYZ((i & 1) == 0 ? x0 : x1, (i & 2) == 0 ? y0 : y1, (i & 4) == 0 ? z0 : z1));
            // Each quad goes around one face: 0,2,3,1 is the z0 face, 4,5,7,6 is z1, 0,1,5,4 is
            // y0, 2,6,7,3 is y1, 0,4,6,2 is x0 and 1,3,7,5 is x1.
            int[][] quads = { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
            var facets = new List<PolymeshFacet>();
            foreach (var q in quads)
            {
                // Each quad is split into two triangles that fan from its first corner, which
                // gives 12 facets for 6 faces.
                facets.Add(new PolymeshFacet(q[0], q[1], q[2]));
                facets.Add(new PolymeshFacet(q[0], q[2], q[3]));
            }
            var uvs = new List<UV>();
            // There is one UV per point, taken from that point's x and y, so the UV list lines up
            // index for index with the point list.
            foreach (var pt in p) uvs.Add(new UV(pt.X, pt.Y));
            return new PolymeshTopology(p, facets, uvs);
        }
    }
}
