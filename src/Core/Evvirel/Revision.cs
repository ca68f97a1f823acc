/*
 * Exposes a revision number and a revision hash as public mutable static strings.
 */
namespace Evvirel
{
    public static class Revision
    {
        public static string revisionN = "62440";
        public static string revisionHash = "56f64c69ba3f26eb8574b9ff64b980416387b839";
    }
}
