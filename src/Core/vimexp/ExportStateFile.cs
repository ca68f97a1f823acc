/*
 * Keeps export progress in a file named export.State inside a given folder, loading it with
 * ExportState.Deserialize and writing it with ExportState.Serialize. Each Set method first rereads
 * the file through ReOpen, so values saved to the file since the last read are merged in, then
 * changes one field and rewrites the whole file. The initial_* values live only in memory.
 * setFromParams records the caller's options, applyStateToParams turns off stages the file marks
 * finished, and restoreParams puts the recorded options back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ralveto;
using vim;
using amazon.lib;

namespace vimexp
{
    //data in export.State
    public class ExportStateFile
    {
        /// <summary>
        /// Static, so the file can be removed without loading it; any failure is left to
        /// TryDeleteFile.
        /// </summary>
        public static void Delete(string folder)
        {
            ralveto.Utils.TryDeleteFile(Path.Combine(folder, fileName));
        }

        /// <summary>
        /// The constructor leaves this non-null: ReOpen assigns it when it is null, and otherwise
        /// the constructor creates an empty one.
        /// </summary>
        private ExportState state;

        private const string fileName = "export.State";
        private string filePath;

        public ExportStateFile( string folder )
        {                    
            filePath = Path.Combine( folder, fileName);
                        
            // A missing or unreadable file starts a fresh state whose batch size is 0, because
            // SetDefaults only runs during deserialization.
            if ( !ReOpen() ) // no state
            {   
                state = new ExportState();
            }
        }

        /// <summary>
        /// Only turns options off, never on, so a stage that is not yet finished keeps whatever the
        /// caller asked for.
        /// </summary>
        public void applyStateToParams( vim.ExportParams export_params )
        {
            if ( model3d_completed ) // override initial options only
            {
                export_params.model3d = false;
            }
            if ( views_completed ) // override initial options only
            {
                export_params.views = false;
            }
            
            //don't update sheets - use batch sizing
        }

        // set initial params from export_params
        public void setFromParams( vim.ExportParams export_params )
        {
            // These go to the in-memory state only, since Serialize skips them and ReOpen keeps
            // them when it merges into an existing state.
            state.initial_model3d = export_params.model3d;
            state.initial_views = export_params.views;
            state.initial_sheets = export_params.sheets;
        }

        public void restoreParams(vim.ExportParams export_params)
        {
            // Undoes applyStateToParams with the options recorded by setFromParams; all three are
            // false if setFromParams was never called.
            export_params.model3d = state.initial_model3d;
            export_params.views = state.initial_views;
            export_params.sheets = state.initial_sheets;
        }

        public bool ReOpen()
        {
            // Reset on every call, so the flag reflects only the latest reread.
            changedOnReopen = false;
            if (File.Exists(filePath))
            {
                try
                {
                    using ( FileStream f = File.OpenRead( filePath ) )
                    {
                        ExportState s = ExportState.Deserialize(f);
                        // Merging into the existing object keeps its initial_* values,
                        // sheet_batch_size, commited and userInfo. Replacing the object would drop
                        // those in favour of the file's values.
                        if (state != null)
                        {
                            // Only three progress values are compared, so a change in
                            // has_more_sheets or the sheet list does not set the flag.
                            changedOnReopen = 
                                state.model3d != s.model3d ||
                                state.sheet_index != s.sheet_index ||
                                state.views != s.views;
                                                                
                            state.model3d = s.model3d;
                            state.views = s.views;
                            state.sheet_index = s.sheet_index;
                            state.has_more_sheets = s.has_more_sheets;
                            state.existing_sheets = s.existing_sheets;
                        }
                        else
                        {
                            state = s;
                        }
                    }
                }
                catch ( Exception e )
                {
                    // A corrupt file is logged and reported as false, and the in-memory state
                    // stays as it was because deserialization fails before the merge.
                    Log.Write("ERROR at ExportStateFile.ReOpen : " + e.Message );
                    return false;
                }

                return true;
            }

            // A missing file gives the same false as a read failure.
            return false;
        }

        public bool changedOnReopen { get; private set; }

        public bool model3d_completed { get{ return state.model3d;} }
        public bool views_completed { get { return state.views; }}

        public int sheet_index { get { return state.sheet_index; } }
        public int sheet_batch_size { get { return state.sheet_batch_size; } set { state.sheet_batch_size = value; } }

        public bool has_more_sheets { get { return state.has_more_sheets; } }

        public bool commited { get { return state.commited; } }
        public string user_info { get { return state.userInfo; } }

        // initial settings

        public bool initial_model { get { return state.initial_model3d; } }
        public bool initial_views { get { return state.initial_views; } }
        public bool initial_sheets { get { return state.initial_sheets; } }

        /// <summary>
        /// Returns a copy, so callers cannot change the stored list in place, and returns a new
        /// empty list when none is set.
        /// </summary>
        public List<string> existingSheets
        {
            get
            {
                if (state.existing_sheets != null)
                    return new List<string>(state.existing_sheets);
                else
                    return new List<string>(); 
            }
        }

        /// <summary>
        /// True while the stored index is 0, which is also the value of a fresh state or one read
        /// without field 3.
        /// </summary>
        public bool FirstSheetStep
        {
            get
            {
                return state.sheet_index == 0;
            }
        }

        /// <summary>
        /// File.Create truncates any old file, so the whole state is rewritten each time. A failure
        /// is logged and reported as false, but the Set methods ignore that result.
        /// </summary>
        public bool WriteFile()
        {
            try
            {
                using (FileStream f = File.Create(filePath))
                {
                    ExportState.Serialize(f, state);
                    f.Flush();
                }
            }
            catch (Exception e)
            {
                Log.Write("ERROR at WriteFile : " + e.Message );
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each setter rereads first, so its single change lands on the latest saved values instead
        /// of overwriting them with older in-memory ones.
        /// </summary>
        public void SetModel3D()
        {
            ReOpen();
            Log.Write("ExportStateFile.SetModel3D");
            state.model3d = true;
            WriteFile();
        }

        public void SetViews()
        {
            ReOpen();
            Log.Write("ExportStateFile.SetViews");
            state.views = true;
            WriteFile();
        }

        public void SetSheetIndex( int i )
        {
            ReOpen();
            Log.Write( "ExportStateFile.SetSheetIndex #" + i );
            state.sheet_index = i;
            WriteFile();
        }

        public void SetHasMoreSheets(bool value)
        {
            ReOpen();
            Log.Write("ExportStateFile.SetHasMoreSheets : " + value );
            state.has_more_sheets = value;
            WriteFile();
        }

        public void SetCommited(bool value)
        {
            ReOpen();
            Log.Write("ExportStateFile.SetCommited : " + value);
            state.commited = value;
            WriteFile();
        }

        public void SetErrorMessage(string msg)
        {
            ReOpen();
            state.userInfo = msg ;
            WriteFile(); 
        }

        /// <summary>
        /// Stores a copy, so later changes to lst are not saved; a null lst makes the List
        /// constructor throw.
        /// </summary>
        public void SetExistingSheets(List<string> lst)
        {
            ReOpen();
            state.existing_sheets = new List<string>(lst);
            WriteFile();
        }
    }
}
