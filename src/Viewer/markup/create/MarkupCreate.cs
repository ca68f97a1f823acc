/*
 * A value paired with a changed flag, and two kinds of history action.
 */
namespace markup.create
{
    public struct DataWithChange<T>
    {
        public T data;
        public bool changed;
    }

    public enum HistoryAction
    {
        ALLOW_MARKUPS_ON_NEW_TEXTURE,
        SAVE_TEXTURE_CHANGE_WHITH_MARKUPS
    }
}
