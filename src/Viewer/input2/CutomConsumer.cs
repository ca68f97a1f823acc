using System;

namespace input2
{
    /// <summary>
    /// A consumer made of delegates: active while isActive says so (always, without it), consuming
    /// and logging through the given actions (a missing one does nothing).
    /// </summary>
    public class CutomConsumer : IToggleConsumer
    {
        readonly Func<bool> isActive;
        readonly Action<IReusableData> consume;
        readonly Action<Input2Log> fill;

        public CutomConsumer(Func<bool> isActive, Action<IReusableData> consume, Action<Input2Log> fill)
        {
            this.isActive = isActive;
            this.consume = consume;
            this.fill = fill;
        }

        public bool IsActive { get { return isActive == null || isActive(); } }

        public void Consume(IReusableData inputData)
        {
            if (consume != null)
                consume(inputData);
        }

        public void Fill(Input2Log log)
        {
            if (fill != null)
                fill(log);
        }
    }
}
