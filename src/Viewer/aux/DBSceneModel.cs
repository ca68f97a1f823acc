/*
 * Read-only wrapper over a DBSceneDef that exposes its unique_id as Id and its name as Title, and
 * prints both in ToString.
 */
using ui5;
using vim;

namespace aux
{
    public sealed class DBSceneModel : INamed, IUnique<ulong>
    {
        private readonly DBSceneDef rawData;

        #region IUniqueWithName

        public ulong Id => this.rawData.unique_id;
        #endregion

        #region IUniqueWithName

        public string Title => this.rawData.name;

        #endregion

        public DBSceneModel(DBSceneDef data)
        {
            this.rawData = data;
        }

        public override string ToString()
        {
            return string.Format("DBScene unique_id: {0}, name: {1}", this.Id, this.Title);
        }
    }
}
