/*
 * An input consumer takes shared input data and fills an input log.
 */
namespace input2
{
    public interface IConsumer
    {
        void Consume(IReusableData inputData);
        void Fill(Input2Log log);
    }
}
