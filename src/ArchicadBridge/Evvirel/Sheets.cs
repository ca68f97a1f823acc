/*
 * Turns JSON sheet records from the CAD side into vim.SSheet objects, and passes requests to open
 * a sheet back to the CAD bridge. AddSheet parses one record and fills the required identity
 * fields first. It then starts a thumbnail preview when the sheet's file is already in the
 * project's sheet folder. Revision, outline and viewport data are read in separate try blocks, so
 * a malformed optional section is logged without losing the sheet. OpenSheetInCAD forwards only
 * non-blank sheet identifiers to BridgeVIM.openSheetCallback.
 */
namespace Evvirel
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using vim;
    using vimexp;
    using DorviLin;
    using ralveto;
    using System.IO;
    using L = LitJson;

    class Sheets
    {
        /// <summary>
        /// Returns -1 for a null, empty or whitespace argument without calling the bridge;
        /// otherwise the callback's own return value is passed through unchanged.
        /// </summary>
        public static int OpenSheetInCAD(string sheet_for_open)
        {
            if (!string.IsNullOrWhiteSpace(sheet_for_open))
                return BridgeVIM.openSheetCallback(sheet_for_open);

            return -1;
        }

        static public void AddSheet(string jstring, VSHEETS vsheets, ulong docId, string scene_name)
        {
            // Parsing happens outside any try block, as do the name, number, guid and pfd_path
            // reads below. A malformed string or a failing read there propagates to the caller,
            // and no sheet is added to vsheets.
            L.JsonData jSheetData = L.JsonMapper.ToObject(jstring);

            // The id is the hash of the number string, so two sheets with equal numbers get equal
            // ids within one run. TempFilePath keeps only the file name of pfd_path and places it
            // in the project's sheet folder: a pfd_path of C:\out\A-101.pdf becomes <sheet
            // folder>\A-101.pdf. The description list and the viewport list both start empty.
            var sheet = new vim.SSheet
                            {
                                name = jSheetData["name"].GetString(),
                                number = jSheetData["number"].GetString(),
                                id = jSheetData["number"].GetString().GetHashCode(),
                                sendToViewer = true,
                                guid = jSheetData["guid"].GetString(),
                                desc = new vim.ObjectDescripData() { descriptions = new List<vim.EntryStringString>(0) },
                                viewPorts = new List<vim.SViewPort>(1),
                                existBind = true,
                                sceneBind = docId,
                                owningSourceId = Path.GetFileNameWithoutExtension(scene_name),
                                TempFilePath = Path.Combine(
                                    vimexpProject.m_vib_project.GetSheetFolderPath(),
                                    Path.GetFileName(jSheetData["pfd_path"].GetString()))
                            };
            // A preview is requested only when the file already exists. The PNG goes into a
            // .thumbnails subfolder of the sheet folder under the same base name, so A-101.pdf
            // gives .thumbnails\A-101.png.
            if (File.Exists(sheet.TempFilePath))
            {
                var filename_without_ext = Path.GetFileNameWithoutExtension(sheet.TempFilePath);
                var pic_path = Path.Combine(vimexpProject.m_vib_project.GetSheetFolderPath(), ".thumbnails", filename_without_ext + ".png");
                (ServiceClient.Singleton.appMaster as AppCadMasterClient).CmdRequestPreview(sheet.TempFilePath, pic_path);
            }

            try
            {
                // Revision is optional: an empty value adds no description entry, and a failing
                // read is logged while the sheet is still added.
                var rev_Num = jSheetData["revision"].GetString();
                if (!string.IsNullOrEmpty(rev_Num))
                    sheet.desc.descriptions.Add(new vim.EntryStringString { key = "Revision Number", value = rev_Num });
            }
            catch (Exception e)
            {
                amazon.lib.Log.WriteError("On AddSheet (revision) exception occurred: {0}", e);
            }

            // The sheet is added before the outline and viewports are read, so it is kept even
            // when those sections are missing or malformed.
            vsheets.Add(sheet);

            try
            {
                // bb_max and bb_min are read as two-element [x, y] arrays; if any read fails, the
                // outline assignment is skipped and the error is logged.
                sheet.outline = new vim.BoundingBox2
                {
                    maxPt = new vim.Vector2d
                    {
                        x = jSheetData["bb_max"][0].GetDouble(),
                        y = jSheetData["bb_max"][1].GetDouble()
                    },
                    minPt = new vim.Vector2d
                    {
                        x = jSheetData["bb_min"][0].GetDouble(),
                        y = jSheetData["bb_min"][1].GetDouble()
                    }
                };
            }
            catch (Exception e)
            {
                amazon.lib.Log.WriteError("On AddSheet (outline) exception occurred: {0}", e);
            }
            try
            {
                // One try covers the whole loop, so a bad port stops it: viewports already added
                // stay, and the failing port and every later one are dropped.
                for (int i = 0; i < jSheetData["ports"].Count; i++)
                {
                    var port = jSheetData["ports"][i];
                    var max_pt = new vim.Vector3d
                    {
                        x = port["max_pt"][0].GetDouble(),
                        y = port["max_pt"][1].GetDouble(),
                        z = port["max_pt"][2].GetDouble()
                    };
                    var min_pt = new vim.Vector3d
                    {
                        x = port["min_pt"][0].GetDouble(),
                        y = port["min_pt"][1].GetDouble(),
                        z = port["min_pt"][2].GetDouble()
                    };
                    // BX, BY, BZ and origin, each a three-element array, form the placement
                    // transform of the crop box.
                    var t_d = new vim.Transform_d
                    {
                        BasisX = new vim.Vector3d
                        {
                            x = port["BX"][0].GetDouble(),
                            y = port["BX"][1].GetDouble(),
                            z = port["BX"][2].GetDouble()
                        },
                        BasisY = new vim.Vector3d
                        {
                            x = port["BY"][0].GetDouble(),
                            y = port["BY"][1].GetDouble(),
                            z = port["BY"][2].GetDouble()
                        },
                        BasisZ = new vim.Vector3d
                        {
                            x = port["BZ"][0].GetDouble(),
                            y = port["BZ"][1].GetDouble(),
                            z = port["BZ"][2].GetDouble()
                        },
                        Orig = new vim.Vector3d
                        {
                            x = port["origin"][0].GetDouble(),
                            y = port["origin"][1].GetDouble(),
                            z = port["origin"][2].GetDouble()
                        }
                    };

                    var box = new vim.BoundingBoxXYZ
                    {
                        minPt = min_pt,
                        maxPt = max_pt,
                        transform = t_d
                    };
                    // boxMax and boxMin use only the first two components, narrowed from double to
                    // float, with z forced to 0. Scale is narrowed to float too, while the crop
                    // box keeps full double precision.
                    var svp = new vim.SViewPort
                    {
                        Id = port["svp_id"].GetString(),
                        cropBox = box,
                        boxMax =
                            new vim.Vector3
                            {
                                x = (float)port["box_Max"][0].GetDouble(),
                                y = (float)port["box_Max"][1].GetDouble(),
                                z = 0.0f
                            },
                        boxMin =
                            new vim.Vector3
                            {
                                x = (float)port["box_Min"][0].GetDouble(),
                                y = (float)port["box_Min"][1].GetDouble(),
                                z = 0.0f
                            },
                        cropBoxScale = (float)port["scale"].GetDouble()
                    };
                    sheet.viewPorts.Add(svp);
                }
            }
            catch (Exception e)
            {
                amazon.lib.Log.WriteError("On AddSheet (ports) exception occurred: {0}", e);
            }
        }
    }
}
