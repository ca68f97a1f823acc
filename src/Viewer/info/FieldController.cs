using System;

namespace info
{
    /// <summary>
    /// Binds one field of the issue info panel (a read-only field or an editor) to the item that
    /// provides its data: the field shows the provider's data, follows its changes, and is shown while
    /// it has a provider; Clear hides it and forgets the provider.
    /// </summary>
    public class FieldController<UI, DATA> : IClearableSetHandler<DATA>
        where UI : IRefreshableBy<DATA>, IClearable
    {
        readonly UI ui;
        readonly IChangeVisible visibilityChanger;
        IDataProvider<DATA> provider;

        public FieldController(UI ui, IChangeVisible visibilityChanger)
        {
            this.ui = ui;
            this.visibilityChanger = visibilityChanger;
        }

        public void SetProvider(IDataProvider<DATA> newProvider)
        {
            Detach();
            provider = newProvider;
            if (provider == null)
            {
                Clear();
                return;
            }
            provider.OnDataChanged += Refresh;
            Refresh();
            visibilityChanger.SetVisible(true);
        }

        void Refresh()
        {
            if (provider != null)
                ui.Refresh(provider.GetData());
        }

        void Detach()
        {
            if (provider != null)
                provider.OnDataChanged -= Refresh;
            provider = null;
        }

        public void Clear()
        {
            Detach();
            ui.Clear();
            visibilityChanger.SetVisible(false);
        }
    }
}
