/// <summary>
/// TryCreate wraps non-null data in nn and returns null for null data.
/// </summary>
public struct NN<T>
{
    private NN(T data)
    {
        nn = data;
    }

    public static NN<T>? TryCreate(T data)
    {
        if (data == null)
            return null;

        return new NN<T>(data);
    }

    public readonly T nn;
}
