/// <summary>
/// Extension that wraps any value through NN.TryCreate; null input gives null.
/// </summary>
public static class GeneralHelper
{

    public static NN<T>? CreateNN<T>(this T obj)
    {
        return NN<T>.TryCreate(obj);
    }

}
