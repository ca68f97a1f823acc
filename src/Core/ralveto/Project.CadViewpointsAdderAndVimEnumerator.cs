/*
 * These Project members read viewpoint paths and names from cached responses, walk a zip archive's
 * entries that IsVimEntry accepts, rebuild the CloudContent table from content rows, move
 * ImportLocalSave rows into ImportLocal, clear cloud fingerprint fields on content locations, and
 * collect changed or removed documents. The database methods take an open SQLiteConnection and
 * report NoChanges or Ok through ResultInfo. The viewpoint lookup depends on four dictionaries
 * filled elsewhere in CadViewpointsAdder. The enumerator holds the zip file's update monitor from
 * construction until it is disposed.
 */
using ICSharpCode.SharpZipLib.Zip;
using SQLite;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using vim;

namespace ralveto
{
    public partial class Project : IEnumerable<ralveto.ProjectEntry>, IDisposable
    {
        private partial class CadViewpointsAdder
        {
            /// <summary>
            /// Tries the document pair first: pathResponces by uuid, then bodyResponces by that
            /// row's id. If either lookup misses, it tries the part pair: partsPathResponces by
            /// uuid, then partsBodyResponces by part_id. A result needs both a path and a body, and
            /// their name is read from the body.
            /// </summary>
            private ViewpointData GetViewpointData(string uuid)
            {
                db.Responce responce;

                // Document
                if (pathResponces.TryGetValue(uuid, out responce) && responce != null && responce.location != null)
                {
                    vim.PathLocation path;
                    try
                    {
                        path = vim.PathLocation.Deserialize(responce.location);
                    }
                    catch (Exception e)
                    {
                        amazon.lib.Log.Write("AddCadViewPoints: existing viewpoint data is invalid!");
                        return null;
                    }

                    // responce is reused here. The key is the path row's id, and the out parameter
                    // then replaces the path row with the body row.
                    if (bodyResponces.TryGetValue(responce.id, out responce) && responce != null && responce.location != null)
                    {
                        vim.SViewPoint viewpoint;
                        try
                        {
                            viewpoint = SViewPoint.Deserialize(responce.location);
                        }
                        catch (Exception e)
                        {
                            amazon.lib.Log.Write("AddCadViewPoints: existing viewpoint data is invalid!");
                            return null;
                        }

                        return new ViewpointData(path, viewpoint);
                    }
                }
                
                // Part
                if (partsPathResponces.TryGetValue(uuid, out responce) && responce != null && responce.location != null)
                {
                    vim.PathLocation path;
                    try
                    {
                        path = vim.PathLocation.Deserialize(responce.location);
                    }
                    catch (Exception e)
                    {
                        amazon.lib.Log.Write("AddCadViewPoints: existing viewpoint data is invalid!");
                        return null;
                    }

                    // The key is the part path row's part_id, not its id as in the document
                    // branch.
                    if (partsBodyResponces.TryGetValue(responce.part_id, out responce) && responce != null && responce.location != null)
                    {
                        vim.SViewPoint viewpoint;
                        try
                        {
                            viewpoint = SViewPoint.Deserialize(responce.location);
                        }
                        catch (Exception e)
                        {
                            amazon.lib.Log.Write("AddCadViewPoints: existing viewpoint data is invalid!");
                            return null;
                        }

                        return new ViewpointData(path, viewpoint);
                    }
                }

                // Reached when neither pair has both a path and a body for the uuid.
                return null;
            }

            /// <summary>
            /// Keeps only the path items and the viewpoint name. The deserialized objects are not
            /// kept.
            /// </summary>
            private class ViewpointData
            {
                public List<string> Path { get; private set; }
                public string Name { get; private set; }

                public ViewpointData(PathLocation path, SViewPoint vp)
                {
                    // Path holds the same list object as path.items, so later changes to that list
                    // show here.
                    Path = path.items;
                    Name = vp.name;
                }
            }
        }

        /// <summary>
        /// Yields the names, without extension, of zip entries that IsVimEntry accepts.
        /// GetEnumerator returns this same object, so every foreach over it shares one cursor. A
        /// second pass finds nothing unless Reset is called.
        /// </summary>
        public class VimEnumerator : IEnumerator<string>, IEnumerator, System.IDisposable
        {
            ZipFile zf;
            public IEnumerator<string> GetEnumerator()
            {
                return this;
            }

            /// <summary>
            /// Starts at -1, before the first entry. MoveNext and GetFirst pre-increment it before
            /// reading.
            /// </summary>
            int position = -1;

            public VimEnumerator(ZipFile zf)
            {   
                // Entered here and exited in Dispose, so the enumerator must be disposed. A null
                // zip is allowed and yields nothing.
                if (zf != null) zf.UpdateMonitorEnter();
                this.zf = zf;
            }

            public bool MoveNext()
            {
                if (zf == null) return false;

                // Skips entries until one matches or the end is reached. Example: with entries
                // a.txt and b.vim, where b.vim is accepted, the loop stops at position 1.
                while (++position < zf.Count)
                {
                    var zipfile_entry = zf[position];
                    if (IsVimEntry(zipfile_entry.Name))
                        break;
                }

                return position < zf.Count;
            }

            /// <summary>
            /// Moves the same cursor as MoveNext. It returns the first match only on a fresh or
            /// reset enumerator. Otherwise it returns the next match, or null when none is left.
            /// </summary>
            public string GetFirst()
            {
                if (zf == null) return null;

                while (++position < zf.Count)
                {
                    var zipfile_entry = zf[position];
                    if (IsVimEntry(zipfile_entry.Name)) break;
                }

                return position < zf.Count ? Current : null;
            }

            public void Reset()
            {
                // Only rewinds the cursor. The monitor taken in the constructor stays held.
                position = -1;
            }

            public string Current
            {
                get
                {
                    try
                    {
                        return Path.GetFileNameWithoutExtension(zf[position].Name);
                    }
                    catch (IndexOutOfRangeException)
                    {
                        throw new InvalidOperationException();
                    }
                }
            }

            /// <summary>
            /// An explicit implementation, so it runs through IDisposable, as with using or
            /// foreach, not through a direct call on VimEnumerator.
            /// </summary>
            void IDisposable.Dispose()
            {
                if (zf != null) zf.UpdateMonitorExit();
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }
        }

        /// <summary>
        /// Rebuilds CloudContent and CloudFileFingerprint. It passes every Content, DocumentContent
        /// and DocumentPartContent row with a location, as IContent, to checkContent, which fills
        /// the tables. The rebuild is skipped when the fingerprint table is missing or the two
        /// tables already have the same number of rows.
        /// </summary>
        amazon.lib.ResultInfo checkTableCloudContent(SQLiteConnection dbc, Action<SQLiteConnection, IContent> checkContent)
        {
            amazon.lib.ResultInfo result;
            // The table name is read into the author column. Any row means the table exists.
            var table = dbc.Query<ralveto.db.Responce>("SELECT name AS author FROM sqlite_master WHERE type='table' AND name='CloudContent'");
            bool b = table != null && table.Count > 0;

            if (b)
            {
                if (!isExistTableCloudFileFingerprint(dbc))
                {
                    result = new amazon.lib.ResultInfo(amazon.lib.Result.NoChanges, null, null);
                    return result;
                }

                var rc1 = dbc.Query<ralveto.db.Responce>(
                    "SELECT COUNT(*) AS number FROM CloudContent"
                    );
                int cloudDocument_1 = rc1[0].number;

                var rc2 = dbc.Query<ralveto.db.Responce>(
                    "SELECT COUNT(*) AS number FROM CloudFileFingerprint"
                );
                int cloudHashes_2 = rc2[0].number;

                // Equal counts, such as 120 and 120, return NoChanges. Counts of 120 and 118 clear
                // CloudContent and rebuild it.
                if (cloudDocument_1 == cloudHashes_2)
                {
                    result = new amazon.lib.ResultInfo(amazon.lib.Result.NoChanges, null, null);
                    return result;
                }


                foreach (var row in dbc.Table<ralveto.db.CloudContent>())
                {
                    dbc.Delete(row);
                }
            }
            else
            {
                dbc.CreateTable<ralveto.db.CloudContent>();
            }

            // Fingerprints are cleared on both paths, so checkContent starts from empty tables.
            foreach (var row in dbc.Table<ralveto.db.CloudFileFingerprint>())
            {
                dbc.Delete(row);
            }


            amazon.lib.Log.Write("Build table CloudContent");

            // A deferred query reads the rows as the loop goes.
            var qurec = dbc.Table<db.Content>().Deferred();
            foreach (db.Content c in qurec)
            {
                if (c.location != null)
                {
                    IContent cnt = createContent(c);
                    checkContent(dbc, cnt);
                }
            }

            var qdoc = dbc.Table<db.DocumentContent>().Deferred();
            foreach (db.DocumentContent c in qdoc)
            {
                if (c.location != null)
                {
                    // The owning Document supplies the type for createDocumentContent. First
                    // throws when no Document has that id, which ends the rebuild with an
                    // exception.
                    db.Document doc = dbc.Table<ralveto.db.Document>().Where(row => row.id == c.document_id).First();
                    IContent cnt = createDocumentContent(c, doc.type);
                    checkContent(dbc, cnt);
                }
            }

            var qpart = dbc.Table<db.DocumentPartContent>().Deferred();
            foreach (db.DocumentPartContent c in qpart)
            {
                if (c.location != null)
                {
                    // The same owner lookup as above, using the DocumentPart type.
                    db.DocumentPart part = dbc.Table<ralveto.db.DocumentPart>().Where(row => row.id == c.document_part_id).First();
                    IContent cnt = createDocumentPartContent(c, part.type);
                    checkContent(dbc, cnt);
                }
            }

            result = amazon.lib.ResultInfo.Ok;
            return result;
        }

        /// <summary>
        /// Move ImportLocalSave rows to ImportLocal table.
        /// </summary>
        amazon.lib.ResultInfo addImportLocalTable(SQLiteConnection dbc)
        {
            amazon.lib.ResultInfo result;
            // The same sqlite_master existence check as in checkTableCloudContent, this time for
            // ImportLocalSave.
            var table = dbc.Query<ralveto.db.Responce>("SELECT name AS author FROM sqlite_master WHERE type='table' AND name='ImportLocalSave'");
            bool b = table != null && table.Count > 0;

            if (b)
            {
                foreach (var import_save in dbc.Table<ralveto.db.ImportLocalSave>())
                {
                    // A saved row whose document_uuid has no Document is skipped. It is gone once
                    // the table is dropped below.
                    ralveto.db.Document doc = dbc.Table<ralveto.db.Document>().Where(row => row.uuid == import_save.document_uuid).FirstOrDefault();
                    if (doc != null)
                    {
                        ralveto.db.ImportLocal import = new db.ImportLocal { document_id = doc.id, location = import_save.location };
                        dbc.Insert(import);
                    }
                }
                // Dropping the table makes the move one-time, so later calls return NoChanges.
                dbc.DropTable<ralveto.db.ImportLocalSave>();
                result = amazon.lib.ResultInfo.Ok;
            }
            else
            {
                result = new amazon.lib.ResultInfo(amazon.lib.Result.NoChanges, null, null);
            }
            return result;
        }

        /// <summary>
        /// Drop for all.
        /// </summary>
        /// <param name="cnt">Content</param>
        void removeFingerprint(Project.IContent cnt)
        {
            // For each location index from 0 to Pathes() minus 1, resets cloud_hash and cloud_size
            // to 0, clears the CLOUD_EXIST bit, and writes the location back. Null content or null
            // locations are skipped.
            if (cnt != null)
            {
                for (int i = cnt.Pathes(), j = 0; j < i; j++)
                {
                    vim.ItemLocation n = cnt.GetLocation(j);
                    if ((n != null))
                    {
                        n.cloud_hash = 0;
                        n.cloud_size = 0;
                        // Only the CLOUD_EXIST bit is cleared; the other cloud_flags bits are
                        // kept.
                        n.cloud_flags &= ~(int)vim.ItemLocation.Flags.CLOUD_EXIST;
                        cnt.UpdateLocation(j, n);
                    }
                }
            }
        }

        /// <summary>
        /// Only uuids found in documents_cache are recorded. Unknown uuids, or a null changes map,
        /// add nothing, and the first entry for a uuid is kept.
        /// </summary>
        void addChangedDocument(Dictionary<string, IDocument> changes, string uuid)
        {
            if (changes != null)
            {
                if (!changes.ContainsKey(uuid))
                {
                    // Add Document object to new and or existing document uuids
                    Project.IDocument doc;
                    if (documents_cache.TryGetValue(uuid, out doc))
                        changes.Add(uuid, doc);
                }
            }
        }

        /// <summary>
        /// Unlike addChangedDocument, an unknown uuid is still recorded, with a null value. removes
        /// must not be null.
        /// </summary>
        void addRemovedDocument(Dictionary<string, IDocument> removes, string uuid)
        {
            if (!removes.ContainsKey(uuid))
            {
                // Add Document object to removed uuids or null for unknown
                Project.IDocument doc;
                if (documents_cache.TryGetValue(uuid, out doc))
                    removes.Add(uuid, doc);
                else
                    removes.Add(uuid, null);
            }
        }
    }
}
