/*
 * Immutable key for one clash. GetId joins the parts with underscores, so (3, "a", "b") becomes
 * "3_a_b".
 */
using UnityEngine;

public class ClashId
{
    public int index {
        get;
        private set;
    }
    public string id1
    {
        get;
        private set;
    }
    public string id2
    {
        get;
        private set;
    }

    public string GetId()
    {
        return index.ToString()+"_"+ id1 + "_" + id2;
    }

    public ClashId(int index, string id1, string id2)
    {
        this.index=index;
        this.id1 = id1;
        this.id2 = id2;
    }
}
