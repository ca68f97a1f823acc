/*
 * Orders interacted consumers by descending priority: with priorities 1 and 5, the consumer with
 * priority 5 comes first.
 */
using System.Collections.Generic;

namespace input2
{
    public class InteractableConsumersCompaper : IComparer<ConsumerInteracted>
    {
        public int Compare(ConsumerInteracted x, ConsumerInteracted y)
        {
            return y.priority.CompareTo(x.priority);
        }
    }
}
