using System;

namespace info
{
    /// <summary>
    /// A field of the info panel shown for one item (an issue or a stamp template).
    /// </summary>
    public interface ISingleInfoField : ICommonInfoField
    {
    }

    /// <summary>
    /// What a field's Controller is: it takes the field as the provider of its data, or is cleared
    /// when the field has nothing to show.
    /// </summary>
    public interface IClearableSetHandler<DATA> : ISetProvider<IDataProvider<DATA>>, IClearable
    {
    }

    /// <summary>
    /// Items that follow project-wide changes (Procore state, tags, team) besides issue changes.
    /// </summary>
    public interface IRespondToIssueProcoreTagsTeamsChanges
    {
        void HandleTeamChanged();

        void HandleTagsChanged();
    }

    /// <summary>
    /// Provider of data that does not change: editors get their data once, when they are opened.
    /// </summary>
    public class BaseGenericDataProvider<DATA> : IDataProvider<DATA>
    {
        private readonly DATA data;

        public event Action OnDataChanged;

        public BaseGenericDataProvider(DATA data)
        {
            this.data = data;
        }

        public DATA GetData()
        {
            return data;
        }

        /// <summary>Tells the bound view to read the data again.</summary>
        public void CallDataChanged()
        {
            if (OnDataChanged != null)
                OnDataChanged();
        }
    }
}
