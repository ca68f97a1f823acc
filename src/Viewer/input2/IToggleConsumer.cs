/*
 * A consumer that also reports whether it is active.
 */
namespace input2
{
    public interface IToggleConsumer : IConsumer
    {
        bool IsActive { get; }
    }
}
