/*
 * Wraps a named trigger list as a consumer that is always active. Consume delegates to Strategy,
 * and Fill logs the name followed by the triggers.
 */
using System.Collections.Generic;

namespace input2
{
    public class TriggersContainer : IToggleConsumer
    {
        string name;
        List<TriggerData> triggers;

        public bool IsActive => true;

        public TriggersContainer(string name, List<TriggerData> triggers)
        {
            this.name = name;
            this.triggers = triggers;
        }

        public void Consume(IReusableData inputData)
        {
            Strategy.Consume(inputData, triggers);
        }


        public void Fill(Input2Log log)
        {
            log.Add(name);
            // An empty name gives an empty line and leaves the triggers unindented.
            TriggerData.Fill(log, triggers, name!=string.Empty);
        }
    }
}
