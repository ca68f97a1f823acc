/*
 * Base for scene chunks whose Data is either set directly through SetData or fetched lazily from a
 * shared static event.
 */
namespace ralveto.scene {
public abstract class Chunk
{
    public delegate string ChunkDataEventHandler( Chunk sender );
    public static event ChunkDataEventHandler chunkDataEvent;

    protected object data;

    [Hidden]
    public ulong Hash;

    protected Chunk()
    {
    }


    [Hidden]
    public virtual object Data
    {
        get
        {
            // The event's result is cached, but a null result is not, so the event fires again on
            // the next read.
            if( (data == null) && (chunkDataEvent != null) )
                return data = chunkDataEvent( this );
            else
                return data;
        }
    }
    public void SetData(object data)
    {
        this.data = data;
    }
}
}
