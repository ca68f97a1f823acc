/*
 * Receives parse callbacks and writes properties and object hierarchy rows to an SQLite database.
 * The constructor creates the tables, OnBegin opens a transaction and OnEnd commits it, so every
 * insert between the two calls shares one transaction. OnProperties builds an in-memory graph of
 * property containers keyed by hashed ids. References to containers that have not arrived yet are
 * recorded as backlinks and linked in once the container arrives. The object callbacks flatten an
 * object's own properties plus everything reachable through its references, then insert
 * string-dictionary, key/value and hierarchy rows. Hash sets skip repeated inserts for the
 * lifetime of the writer.
 */
using System.Collections.Generic;
using SQLite;
using vim;
using ralveto.db;

namespace dwf
{

    public class ObjectDBWriter : IParseDWFWriteHandler {
        private SQLiteConnection dbc;
        public bool IsValid { get; private set; }

        public ObjectDBWriter(string path)
        {
            // IsValid stays true only if table creation succeeds. Callers must check it before
            // sending callbacks, because a failed constructor does not throw.
            IsValid = true;

            dbc = new SQLiteConnection(path, true);
            try
            {
                dbc.RunInTransaction(() =>
                    {
                        ralveto.db.Utils.InitTables(dbc, PropVer.v2, null);
                    });

            }
            catch (System.Exception)
            {
                try
                {
                    // The rollback has its own empty catch, so a failing rollback cannot escape
                    // the constructor and IsValid is still set to false.
                    dbc.Rollback();
                }
                catch {}
                IsValid = false;
            }
        }

        public void OnBegin()
        {
            // Nothing inserted after this call is committed until OnEnd runs.
            dbc.BeginTransaction();
        }

        public void OnEnd()
        {
            dbc.Commit();
        }

        /// <summary>
        /// A node in the property graph that holds its own properties and links to the containers
        /// it references. The refs list can grow after the container is created, when a forward
        /// reference is resolved.
        /// </summary>
        class PropertiesContainer
        {
            public List<IDefinedProperty> properties;
            /// <summary>
            /// The incoming list is copied when this container has none, so later merges leave the
            /// caller's list as it was.
            /// </summary>
            public void MergeProperties(List<IDefinedProperty> otherProperties) {
                if (properties == null) {
                    properties = new List<IDefinedProperty>(otherProperties);
                    return;
                }

                // n is taken before the loop, so incoming properties are compared only with the
                // entries that were already present. Two incoming properties with the same
                // category and name are therefore both added. Existing entries always win over
                // incoming ones: merging [size=1] into [size=2] keeps only size=2.
                int n = properties.Count;
                foreach (var p in otherProperties) {
                    bool bFound = false;
                    for(int i=0; i<n; i++) {
                        var target = properties[i];
                        // A property is skipped when both its category and its name hash match
                        // an existing one.
                        if (target.HashCategory == p.HashCategory &&
                            target.HashName == p.HashName)
                        {
                            bFound = true;
                            break;
                        }
                    }
                    if (!bFound)
                    {
                        properties.Add(p);
                    }
                }
            }
            /// <summary>
            /// Merges depth-first: this container's own list first, then each referenced container
            /// in order. Properties reached earlier take precedence over those reached later. A
            /// container reached by two paths is merged twice, and the hash check in
            /// MergeProperties drops the repeats.
            /// </summary>
            public void CollectProperties(PropertiesContainer pp) {
                if (pp.properties != null)
                    MergeProperties(pp.properties);
                
                if (pp.refs != null) {
                    foreach (var p in pp.refs) {
                        CollectProperties(p);
                    }
                }
            }

            public List<PropertiesContainer> refs = null;
        }

        /// <summary>
        /// Hashes already inserted into StringsDictionary. A second string with a hash already in
        /// this set is not stored.
        /// </summary>
        private HashSet<uint> stringHashes = new HashSet<uint>();
        /// <summary>
        /// Object hashes that already have an ObjectsInSceneHierarchy row. Child rows found later
        /// are updated instead of inserted.
        /// </summary>
        private HashSet<uint> objectInSceneHashes = new HashSet<uint>();
        /// <summary>
        /// Object hashes that already have an ObjectPropertiesHierarchy row.
        /// </summary>
        private HashSet<uint> objectPropertiesHashes = new HashSet<uint>();

        private Dictionary<uint, PropertiesContainer> dictProperties = new Dictionary<uint, PropertiesContainer>();

        /// <summary>
        /// Maps the hash of a container that has not arrived yet to the hashes of the containers
        /// waiting to reference it.
        /// </summary>
        private Dictionary<uint, HashSet<uint>> dictRefBacklinks = new Dictionary<uint, HashSet<uint>>();

        public void OnProperties(string id, string refs, List<IDefinedProperty> _properties)
        {
            OnProperties(id, refs, _properties, null);
        }

        /// <summary>
        /// Writes only property rows, with no hierarchy rows. Every reference must already be in
        /// dictProperties, or the dictionary indexer throws KeyNotFoundException.
        /// </summary>
        public void OnObject(IDefinedObject defObject)
        {
            // For the DB, we need to store the id's and properties separately.
            uint properties_id = vim.Hash.Int(defObject.Id);

            PropertiesContainer allProps = CollectProperties(defObject.Refs, defObject.Properties);

            WritePropertiesImpl(properties_id, allProps.properties);
        }

        public void OnObjectInstance(IDefinedObject defObject)
        {
            // For the DB, we need to store the id's and properties separately.
            uint object_id = vim.Hash.Int(defObject.Id);

            PropertiesContainer allProps = CollectProperties(defObject.Refs, defObject.Properties);

            WritePropertiesImpl(object_id, allProps.properties);
            // Writes both hierarchy tables after the properties, using InstanceObjectId as the
            // parent properties id and InstanceChildrenId as a whitespace-separated child list.
            WriteObjectInstanceImpl(object_id, defObject.Id, defObject.InstanceObjectId, defObject.InstanceChildrenId);
        }

        public void OnProperties(string id, string refs, List<IDefinedProperty> _properties, List<uint> propertyContainerRefs)
        {
            // Ids are compared by hash, so two distinct ids with the same hash also count as
            // duplicates and throw.
            var hashedId = Hash.Int(id);
            if (dictProperties.ContainsKey(hashedId))
                throw new System.Exception ("Duplicate property encountered");
            
            var pp = new PropertiesContainer();
            pp.properties = _properties;

            // The container is registered before its references are resolved, so any container
            // that arrives later can find it directly.
            dictProperties.Add(hashedId, pp);

            ResolveRefs(hashedId, refs, propertyContainerRefs, pp);
        }

        /// <summary>
        /// Flattens the references given in refs and also the container named by refId, then writes
        /// properties and hierarchy rows with parentId as the parent and no children.
        /// </summary>
        public void OnObject(string id, string refs, List<IDefinedProperty> _properties, uint refId, uint parentId)
        {
            uint object_id = vim.Hash.Int(id);

            PropertiesContainer pp = CollectProperties(refs, _properties);
            // Unlike the tokens in refs, which throw when missing, an unknown refId is skipped
            // without error.
            if (dictProperties.ContainsKey(refId))
                pp.CollectProperties(dictProperties[refId]);

            WritePropertiesImpl(object_id, pp.properties);
            WriteObjectInstanceImpl(object_id, id, parentId, null);
        }

        /// <summary>
        /// Writes hierarchy rows only. The instance's properties are expected to come from the
        /// container named by objectId.
        /// </summary>
        public void OnObjectInstance(string id, uint objectId)
        {
            // For the DB, we need to store the id's and properties separately.
            uint object_id = vim.Hash.Int(id);
            WriteObjectInstanceImpl(object_id, id, objectId, null);
        }

        private void ResolveRefs(uint hashedId, string refs, List<uint> propertyContainerRefs, PropertiesContainer pc)
        {
            // Check if any pending items depended on this one. Since the write/read structure
            // is single-pass, we can't assume that all references have been already read.

            // If something depended on our multiple-level properties
            if (dictRefBacklinks.ContainsKey(hashedId))
            {
                // Every container waiting on this one gets it appended to its refs. Each waiter f
                // is already in dictProperties because it registered before adding its backlink.
                var others = dictRefBacklinks[hashedId];
                foreach (var f in others) {
                    if (dictProperties[f].refs == null)
                        dictProperties[f].refs = new List<PropertiesContainer>();
                    dictProperties[f].refs.Add(pc);
                }
                // The entry is removed once it has been resolved, so a later duplicate id cannot
                // link twice. It would throw earlier in OnProperties anyway.
                dictRefBacklinks.Remove(hashedId);
            }

            // A container with no references of its own stops here, after serving the containers
            // that were waiting for it.
            if (string.IsNullOrEmpty(refs) && propertyContainerRefs == null)
                return;

            // Create the construct that wasn't there
            if (pc.refs == null)
                pc.refs = new List<PropertiesContainer>();

            // Links a hash that is already known, or parks it as a backlink. Example: A references
            // B before B arrives, so dictRefBacklinks[B] = {A}. When B arrives, the code above
            // appends B to A.refs and removes the entry.
            System.Action<uint> refChecker = (h) => {
                // check if it exists
                if (dictProperties.ContainsKey(h))
                {
                    pc.refs.Add(dictProperties[h]);
                }
                else
                {
                    // We can't resolve the backlink dependency yet, we need to store it.
                    if (dictRefBacklinks.ContainsKey(h))
                    {
                        dictRefBacklinks[h].Add(hashedId);
                    }
                    else
                    {
                        var hs = new HashSet<uint>();
                        hs.Add(hashedId);
                        dictRefBacklinks.Add(h, hs);
                    }
                }
            };

            // String references and the already hashed propertyContainerRefs go through the same
            // checker, so both follow the same rules for known and pending hashes.
            vim.Hash.ProcessHashTokens(refs, refChecker);

            if (propertyContainerRefs != null)
                propertyContainerRefs.ForEach(refChecker);
        }

        /// <summary>
        /// A null or empty list yields only the object's own properties. A referenced container
        /// whose own references are still pending contributes only the parts that have arrived so
        /// far.
        /// </summary>
        private PropertiesContainer CollectProperties(List<string> refs, List<IDefinedProperty> properties)
        {
            var topProp = new PropertiesContainer();
            topProp.properties = properties;

            if (refs != null && refs.Count > 0)
            {
                foreach (var s in refs)
                {
                    vim.Hash.ProcessHashTokens (s, (h) => {
                        // We know it exists.
                        topProp.CollectProperties(dictProperties[h]);
                    });
                }
            }
            
            return topProp;
        }

        private PropertiesContainer CollectProperties(string refs, List<IDefinedProperty> properties) {
            var topProp = new PropertiesContainer();
            topProp.properties = properties;
            vim.Hash.ProcessHashTokens (refs, (h) => {
                // We know it exists.
                topProp.CollectProperties(dictProperties[h]);
            });

            return topProp;
        }

        // Creates an objects presence in the key/value indexable table.
        private void WritePropertiesImpl(uint hashedId, List<IDefinedProperty> properties)
        {
            if (properties != null) {
                foreach (var pr in properties)
                {
                    // A single StringsDictionary instance serves up to three inserts. Id and Value
                    // are reassigned before each one.
                    var sd = new StringsDictionary ();

                    if (!stringHashes.Contains(pr.HashCategory)) {
                        stringHashes.Add(pr.HashCategory);

                        sd.Id = pr.HashCategory;
                        sd.Value = pr.Category;
                        dbc.Insert (sd);
                    }

                    if (!stringHashes.Contains(pr.HashName)) {
                        stringHashes.Add(pr.HashName);

                        sd.Id = pr.HashName;
                        sd.Value = pr.Name;
                        dbc.Insert (sd);
                    }

                    if (!stringHashes.Contains(pr.HashValue)) {
                        stringHashes.Add(pr.HashValue);

                        sd.Id = pr.HashValue;
                        sd.Value = pr.Value;
                        dbc.Insert (sd);
                    }

                    var pkv = new PropertyKeysValues ();

                    pkv.Id = hashedId;
                    pkv.GroupKeyId = pr.HashCategory;
                    pkv.KeyId = pr.HashName;
                    pkv.ValueId = pr.HashValue;

                    dbc.Insert (pkv);
                }
            }
        }

        // Creates a presence in the object hierarchy table
        private void WriteObjectInstanceImpl(uint hashedId, string id, uint hashedObjectId, string instanceChildrenId)
        {
            // Only the first call for an id writes this row, so its first hashedObjectId is kept
            // and later ones are ignored.
            if (!objectPropertiesHashes.Contains(hashedId)) {
                var oph = new ObjectPropertiesHierarchy ();

                oph.Id = hashedId;
                oph.ParentProperties = hashedObjectId;

                dbc.Insert (oph);
                objectPropertiesHashes.Add(hashedId);
            }

            // The object's own scene row leaves ParentObject unset. It is set only when the object
            // later appears in another object's child list.
            if (!objectInSceneHashes.Contains(hashedId)) {
                var oish = new ObjectsInSceneHierarchy ();

                oish.EvvirelId = hashedId;
                oish.Guid = id;
                oish.Properties = hashedId;

                dbc.Insert (oish);
                objectInSceneHashes.Add(hashedId);
            }

            if (!string.IsNullOrEmpty (instanceChildrenId)) {
                // An empty separator array splits on whitespace, and RemoveEmptyEntries drops
                // blanks, so "a  b\tc" yields three child ids.
                string[] childIds = instanceChildrenId.Split (new char[0], System.StringSplitOptions.RemoveEmptyEntries);

                int n = childIds.Length;

                for (int i = 0; i < n; i++) {
                    uint child = vim.Hash.Int (childIds [i]);

                    var oish = new ObjectsInSceneHierarchy ();

                    oish.EvvirelId = child;
                    oish.Guid = childIds [i];
                    oish.Properties = child;
                    oish.ParentObject = hashedId;

                    // A child seen for the first time is inserted with this object as its parent.
                    // A child seen before has its ParentObject overwritten, so the last parent
                    // listed wins.
                    if (!objectInSceneHashes.Contains(child)) {
                        dbc.Insert (oish);
                        objectInSceneHashes.Add(child);
                    } else {
                        // The uint hashes are widened to long, which holds every uint value as a
                        // non-negative integer.
                        dbc.Execute("UPDATE ObjectsInSceneHierarchy SET ParentObject = ? WHERE EvvirelId = ?", (long)hashedId, (long)child);
                    }
                }
            }
        }
    }
}
