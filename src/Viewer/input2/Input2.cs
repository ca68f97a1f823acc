/*
 * Routes each frame's input through a tree of consumers. The constructor builds the input snapshot
 * and the consumer queues, creates a GameObject carrying Input2Mono and subscribes to its
 * callbacks. Unity's Start fills the top-level queue. Each Update refreshes the shared snapshot,
 * and each LateUpdate hands that snapshot to the queue, so consumers see input after every
 * script's Update in that frame. Blockers and main logics registered later go into nested queues
 * that already sit inside the top-level queue.
 */
using aux;
using UnityEngine;

namespace input2
{
    public class Input2
    {
        private Input2Mono monobehPart;
        private IEditableReusableData inputData;
        private ConsumersQueueAll queue;
        private ConsumersQueueAll blockersQueue;
        private ConsumerWrapper blockersQueueWrapper;
        /// <summary>
        /// Holds consumers added through RegisterMainLogic; this queue is itself one entry of the
        /// top-level queue.
        /// </summary>
        private ConsumersQueueFirstActive mainLogicsQueue;

        public static Input2 Instance => aux.LSingleton<Input2>.Instance;


        public static HotKeyConfig createIssueConfig = new HotKeyConfig(KeyCode.I, new[] { KeyCode.LeftControl, KeyCode.LeftShift });
        public static HotKeyConfig createStampConfig = new HotKeyConfig(KeyCode.S, new[] { KeyCode.LeftControl, KeyCode.LeftShift });


        public Input2()
        {
            inputData = new ReusableData();
            queue = new ConsumersQueueAll();
            blockersQueue = new ConsumersQueueAll("blockers",true);
            // The wrapper's predicate always returns true, so the wrapper itself never switches
            // the blockers queue off.
            blockersQueueWrapper = new ConsumerWrapper(blockersQueue, () => true);
            mainLogicsQueue = new ConsumersQueueFirstActive();

            var go = new GameObject("Input2Monobeh");
            monobehPart = go.AddComponent<Input2Mono>();
            monobehPart.OnStart += HandleStart;
            monobehPart.OnUpdate += HandleUpdate;
            monobehPart.OnLateUpdate += HandleLateUpdate;
            monobehPart.OnLog += Log;
        }

        private void HandleStart()
        {
            FillTheQueue();
        }

        /// <summary>
        /// Registration order is the order entries sit in the top-level queue, so the blockers
        /// wrapper is placed ahead of the main logics queue.
        /// </summary>
        private void FillTheQueue()
        {
            queue.Register(MessageBoxPopup.Instance);
            queue.Register(ui.SuggesionContextMenu.Instance);
            queue.Register(blockersQueueWrapper);
            queue.Register(mainLogicsQueue);
            queue.Register(ui.common.HotkeysController.Instance);
            queue.Register(Singleton<SuperTopToolbar>.Instance);
            queue.Register(Singleton<MainBottomToolbar>.Instance);
            queue.Register(Singleton<NavigationSettingController>.Instance);
        }

        /// <summary>
        /// Null consumers are ignored. Because the nested blockers queue exists from the
        /// constructor on, blockers can be added before or after Start.
        /// </summary>
        public void RegisterBlocker(IToggleConsumer consumer)
        {
            if (consumer != null)
            {
                blockersQueue.Register(consumer);
            }
        }

        public void RegisterMainLogic(IToggleConsumer consumer)
        {
            if (consumer != null)
            {
                mainLogicsQueue.Register(consumer);
            }
        }


        /// <summary>
        /// Runs when Input2Mono's log flag is set. The queue writes its structure into the log, and
        /// the log is printed at error level.
        /// </summary>
        private void Log()
        {
            Input2Log log = new Input2Log();
            queue.Fill(log);
            Debug.LogError(log);
        }

        private void HandleUpdate()
        {
            inputData.Refresh();
        }

        private void HandleLateUpdate()
        {
            queue.Consume(inputData);
        }
    }
}
