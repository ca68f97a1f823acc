/*
 * Three IConsumer composites for the input pipeline. ConsumersQueueAll passes each frame's input
 * to every active consumer in list order, ConsumersQueueFirstActive passes it to only the first
 * active one, and ConsumerWrapper gates one consumer behind a condition. A consumer counts as
 * active when it is not an IToggleConsumer or its IsActive returns true. Fill writes a nested log
 * of the tree, pairing AddTab with RemoveTab to indent children. With interaction ordering, each
 * interaction raises a consumer's priority number and re-sorts the list.
 */
using System;
using System.Collections.Generic;

namespace input2
{
    /// <summary>A consumer in a queue, with the priority it got from the last interaction with it.</summary>
    public sealed class ConsumerInteracted
    {
        public readonly IConsumer consumer;
        /// <summary>
        /// It starts at 0, and MoveToFront sets it from the queue's counter, so a larger number
        /// means a more recent interaction.
        /// </summary>
        public int priority;

        public ConsumerInteracted(IConsumer consumer, int priority)
        {
            this.consumer = consumer;
            this.priority = priority;
        }
    }

    /// <summary>
    /// Hands the frame's input to every active consumer, in the order they were registered (what one
    /// consumes the next no longer sees). With interaction ordering, a consumer the user has just
    /// interacted with moves to the front.
    /// </summary>
    public class ConsumersQueueAll : IToggleConsumer
    {
        private readonly string name;
        private readonly bool orderByInteraction;
        private readonly List<ConsumerInteracted> consumers = new List<ConsumerInteracted>();
        /// <summary>
        /// The counter is pre-incremented, so the first interaction yields 1, above the 0 of every
        /// untouched entry. For example, interacting with A and then B gives A 1 and B 2.
        /// </summary>
        private int lastPriority;

        private readonly bool useGlobalLogger;

        public ConsumersQueueAll(string name = "", bool orderByInteraction = false, bool useGlobalLogger = false)
        {
            this.name = name;
            this.orderByInteraction = orderByInteraction;
            this.useGlobalLogger = useGlobalLogger;
        }

        /// <summary>
        /// Always active, so a parent queue always hands input here even when no child is active.
        /// </summary>
        public bool IsActive { get { return true; } }

        public void Register(IConsumer consumer)
        {
            if (consumer == null)
                return;
            if (useGlobalLogger)
                UnityEngine.Debug.Log(name + ": registered " + consumer.GetType().Name);
            // Every entry starts at 0, so before any interaction the list stays in registration
            // order.
            var entry = new ConsumerInteracted(consumer, 0);
            consumers.Add(entry);
            var interactable = consumer as IInteractableConsumer;
            if (orderByInteraction && interactable != null)
                interactable.OnInteracted += () => MoveToFront(entry);
        }

        private void MoveToFront(ConsumerInteracted entry)
        {
            entry.priority = ++lastPriority;
            // A stable sort keeps the registration order among consumers never interacted with.
            var ordered = new List<ConsumerInteracted>(consumers);
            var comparer = new InteractableConsumersCompaper();
            // Shifting only on a strictly positive compare is what keeps this insertion sort
            // stable. List.Sort is unstable and could reorder the entries still at 0.
            for (int i = 1; i < ordered.Count; i++)
            {
                var item = ordered[i];
                int j = i - 1;
                while (j >= 0 && comparer.Compare(ordered[j], item) > 0) { ordered[j + 1] = ordered[j]; j--; }
                ordered[j + 1] = item;
            }
            consumers.Clear();
            consumers.AddRange(ordered);
        }

        protected static bool IsActiveConsumer(IConsumer consumer)
        {
            var toggle = consumer as IToggleConsumer;
            return toggle == null || toggle.IsActive;
        }

        public virtual void Consume(IReusableData inputData)
        {
            // ToArray snapshots the list, so a Register or MoveToFront triggered during a
            // consumer's Consume does not invalidate the enumeration.
            foreach (var entry in consumers.ToArray())
                if (IsActiveConsumer(entry.consumer))
                    entry.consumer.Consume(inputData);
        }

        public void Fill(Input2Log log)
        {
            log.Add(name);
            log.AddTab();
            foreach (var entry in consumers)
            {
                // Inactive consumers are still logged by type name, so the log shows the whole
                // tree.
                if (!IsActiveConsumer(entry.consumer))
                    log.Add(entry.consumer.GetType().Name + " (inactive)");
                else
                    entry.consumer.Fill(log);
            }
            log.RemoveTab();
        }
    }

    /// <summary>Hands the input only to the first active consumer (one main mode handles a frame).</summary>
    public class ConsumersQueueFirstActive : IToggleConsumer
    {
        private readonly List<IConsumer> consumers = new List<IConsumer>();

        public void Register(IConsumer consumer)
        {
            if (consumer != null)
                consumers.Add(consumer);
        }

        /// <summary>
        /// This is re-scanned on every access, so IsActive, Consume and Fill can pick different
        /// consumers within one frame if a condition changes between calls.
        /// </summary>
        private IConsumer FirstActive
        {
            get
            {
                foreach (var c in consumers)
                {
                    var toggle = c as IToggleConsumer;
                    if (toggle == null || toggle.IsActive)
                        return c;
                }
                return null;
            }
        }

        /// <summary>
        /// This queue is active only when some child is; an empty queue is inactive, so a parent
        /// ConsumersQueueAll skips it.
        /// </summary>
        public bool IsActive { get { return FirstActive != null; } }

        public void Consume(IReusableData inputData)
        {
            var c = FirstActive;
            if (c != null)
                c.Consume(inputData);
        }

        public void Fill(Input2Log log)
        {
            var c = FirstActive;
            log.Add("first active: " + (c == null ? "none" : c.GetType().Name));
            if (c != null)
            {
                log.AddTab();
                c.Fill(log);
                log.RemoveTab();
            }
        }
    }

    /// <summary>A consumer that takes input only while its condition holds.</summary>
    public class ConsumerWrapper : IToggleConsumer
    {
        private readonly IConsumer consumer;
        private readonly Func<bool> condition;

        public ConsumerWrapper(IConsumer consumer, Func<bool> condition)
        {
            this.consumer = consumer;
            this.condition = condition;
        }

        public bool IsActive { get { return condition == null || condition(); } }

        /// <summary>
        /// Consume does not check the condition itself; the gate works only through callers that
        /// read IsActive first, as both queues do.
        /// </summary>
        public void Consume(IReusableData inputData) { consumer.Consume(inputData); }

        public void Fill(Input2Log log) { consumer.Fill(log); }
    }
}
