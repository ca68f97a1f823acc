/*
 * Holds the project tree node of a scene for handler callbacks.
 */
namespace vimed
{
    public class SceneInst
    {
        public vim.VimedTreeNode node;
    }
}
