using System;

namespace integration
{
    /// <summary>
    /// Links a new project to the integrations chosen for it: the integration screen shows the link
    /// step of each one in turn, then closes and runs onFinish. Without any integration onFinish runs
    /// at once.
    /// </summary>
    public sealed class IntegrationLinker
    {
        public void LinkIntegrations(IntegrationFlags integrations, Action onFinish)
        {
            if (integrations == IntegrationFlags.None)
            {
                if (onFinish != null)
                    onFinish();
                return;
            }
            aux.Singleton<IntegrationScreen>.Instance.LinkIntegrations(integrations, onFinish);
        }
    }
}
