using System.Collections.Generic;
using System.Linq;
using input2;

namespace ui.common
{
    /// <summary>
    /// The hotkeys of iGUI areas: areas queue their action when their key arrives while drawing, and in
    /// the input pass of the frame only the action of highest priority runs for each key (the key is then
    /// consumed).
    /// </summary>
    public sealed class HotkeysController : IConsumer
    {
        private static HotkeysController instance;
        private readonly List<KeyValuePair<IHotKeyAction, EventWrapper>> queued = new List<KeyValuePair<IHotKeyAction, EventWrapper>>();

        public static HotkeysController Instance
        {
            get
            {
                Initialize();
                return instance;
            }
        }

        public static void Initialize()
        {
            if (instance == null)
                instance = new HotkeysController();
        }

        public void QueueAction(IHotKeyAction action, EventWrapper e)
        {
            if (action != null)
                queued.Add(new KeyValuePair<IHotKeyAction, EventWrapper>(action, e));
        }

        public void Consume(IReusableData inputData)
        {
            var actions = queued.ToArray();
            queued.Clear();
            foreach (var byKey in actions.GroupBy(a => a.Key.keyDown))
            {
                var best = byKey.OrderByDescending(a => a.Key.Priority).First();
                if (inputData != null)
                    inputData.ConsumeKey(byKey.Key);
                best.Key.Invoke(best.Value);
            }
        }

        public void Fill(Input2Log log)
        {
            log.Add("Hotkeys: " + queued.Count + " queued");
        }
    }
}
