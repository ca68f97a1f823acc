/*
 * Turns a flat vertex buffer into grid lines: each complete group of 12 values yields one grid.
 * Values 0 to 2 give the start, and the difference to values 6 to 8 gives the length and
 * direction. Every result is divided by scene.m_scale, has Y and Z swapped with Z negated, and is
 * appended to scene.vGrid.
 */
using System;
using System.Linq;

namespace ImportIFC
{
    public static class Grids
    {
        public static void ParseGrids(IFC_Scene scene, IFCItem item)
        {
            // Integer division drops any trailing values that don't fill a whole group of 12.
            for (uint i = 0; i< item._vertices.Count()/12; i++)
            {
                var grid = new vimexp.GridDef(" ");
                grid.start = new vimexp.Vector3()
                {    x= (float)(item._vertices[i * 12 + 0] /scene.m_scale),
                    y = (float)(item._vertices[i * 12 + 2] / scene.m_scale),
                    z = -(float)(item._vertices[i * 12 + 1] / scene.m_scale)
                };
                vim.Vector3d dir = new vim.Vector3d(
                item._vertices[i * 12 + 6] - item._vertices[i * 12 + 0],
                item._vertices[i * 12 + 8] - item._vertices[i * 12 + 2],
                item._vertices[i * 12 + 7] - item._vertices[i * 12 + 1]);
                // Length is read before Normalise replaces dir, because the magnitude is needed
                // first.
                grid.length = (float)(dir.Lengh()/scene.m_scale);

                dir = dir.Normalise();

                grid.dir = new vimexp.Vector3() { x = (float)dir.x, y = (float)dir.y, z = -(float)dir.z };

                scene.vGrid.Add(grid);
            }
        }
    }
}
