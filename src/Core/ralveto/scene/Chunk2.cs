/*
 * Bare base for scene chunks whose Data stays null unless overridden.
 */
namespace ralveto.scene {
public abstract class Chunk2
{
    protected Chunk2()
    {
    }

    public virtual object Data
    {
        get
        {
            return null;
        }
    }

}
}
