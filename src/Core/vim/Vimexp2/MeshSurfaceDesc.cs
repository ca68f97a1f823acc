/*
 * Holds a face range: the index of the first face and the number of faces after it.
 */
namespace vim.Vimexp2
{
    public class MeshSurfaceDesc
    {
        public int FirstFace;
        public int FaceCount;
    }
}
