/*
 * Opens a DWF package file, reads its manifest XML and sorts the entry names the manifest lists
 * into object definition, global content and section content lists, which
 * ParseAllObjectDefinitions then streams one by one to readers that report to a caller's handler.
 * The constructor tells the format apart by the file's first bytes. A file starting with the DWF
 * header reads the manifest from a fixed entry name. A plain ZIP file follows relationship parts
 * from _rels/.rels to a document sequence and on to the manifest. Constructor errors are printed,
 * not thrown, so the lists may be left empty.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using ICSharpCode.SharpZipLib.Zip;
using dwf.DwfManifest;

namespace dwf
{
    public class DWFPackage
    {
        /// <summary>
        /// Filled only by ReadManifest and stays null if the constructor fails before or while
        /// reading the manifest.
        /// </summary>
        Manifest manifest = null;
        /// <summary>
        /// Opened by the constructor over the file stream and closed only at the end of
        /// ParseAllObjectDefinitions.
        /// </summary>
        ZipFile zipPackage = null;

        /// <summary>
        /// Names are normalized by FixHRef and kept in manifest order; duplicates are kept, so a
        /// name listed twice is processed twice.
        /// </summary>
        List<string> objectDefinitionEntryNames = new List<string>();
        List<string> globalContentEntryNames = new List<string>();
        List<string> sectionContentEntryNames = new List<string>();

        /// <summary>
        /// Throws when the archive has no such entry, which ends the whole parse run; the caller
        /// disposes the returned stream.
        /// </summary>
        Stream GetZipStreamForEntry(string entryName)
        {
            ZipEntry entry = zipPackage.GetEntry(entryName);
            if (entry == null)
                throw new Exception("Missing specified entry");

            return zipPackage.GetInputStream(entry);
        }

        /// <summary>
        /// TrimStart removes every leading slash of either kind before backslashes become forward
        /// slashes, e.g. "/\\a\\b.xml" becomes "a/b.xml", matching archive entry names without a
        /// leading separator.
        /// </summary>
        string FixHRef(string src)
        {
            char[] removeChars = { '/', '\\' };
            return src.TrimStart(removeChars).Replace('\\', '/');
        }

        void ReadManifest(string entryName)
        {
            entryName = FixHRef(entryName);
            ZipEntry entry = zipPackage.GetEntry(entryName);
            if (entry == null)
                throw new Exception("Missing manifest file");

            using (Stream stream = zipPackage.GetInputStream(entry))
            {
                XmlSerializer s = new XmlSerializer(typeof(Manifest));
                // The as-cast yields null when the root element does not deserialize to a
                // Manifest, which the next check turns into an error.
                manifest = s.Deserialize(stream) as Manifest;
                if (manifest == null)
                    throw new Exception("Invalid manifest file");
            }

            // Identify the entries
            if (manifest.Contents != null)
            {
                // Top-level manifest contents always go to the global list, whatever their role.
                foreach (Content global in manifest.Contents)
                {
                    globalContentEntryNames.Add(FixHRef(global.href));
                }
            }

            if (manifest.Sections != null)
            {
                foreach (Section section in manifest.Sections)
                {
                    if (section.Toc != null)
                    {
                        foreach (Resource entryInToc in section.Toc)
                        {
                            // Table of contents resources whose role matches neither check are
                            // skipped.
                            if (entryInToc.role == DwfXml.RoleObjectDefinition)
                                objectDefinitionEntryNames.Add(FixHRef(entryInToc.href));

                            if(entryInToc.role == DwfXml.RoleSectionContent || entryInToc.role == DwfXml.RoleContentDefinition)
                                sectionContentEntryNames.Add(FixHRef(entryInToc.href));
                        }
                    }
                }
            }
        }

        static byte[] headerDWF = { 0x28, 0x44, 0x57, 0x46, 0x20, 0x56 }; // "(DWF V"
        static byte[] headerZIP = { 0x50, 0x4B, 0x03, 0x04 };

        public DWFPackage(string fileName)
        {
            try
            {
                // Opened read-only; once the header checks pass, the same stream is handed to
                // ZipFile in both formats.
                FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read);

                // Determine the initial format
                byte[] headerCheck = new byte[headerDWF.Length];
                // A file shorter than the header leaves zero bytes in the buffer, so the
                // comparison fails rather than throwing.
                stream.Read(headerCheck, 0, headerDWF.Length);
                bool isDwf = headerCheck.SequenceEqual(headerDWF);
                if (!isDwf)
                {
                    headerCheck = new byte[headerZIP.Length];
                    // Rewinds because the first check consumed bytes, and the second signature
                    // must be compared from offset 0.
                    stream.Seek(0, SeekOrigin.Begin);
                    stream.Read(headerCheck, 0, headerZIP.Length);
                    bool isZip = headerCheck.SequenceEqual(headerZIP);
                    if(!isZip)
                    {
                        stream.Close();
                        throw new Exception("Invalid or unsupported data format");
                    }
                }

                // Handle the OPEN the package
                
                zipPackage = new ZipFile(stream);
                
                // The header check only decides how the manifest is located, not how the archive
                // is opened.
                if (isDwf)
                {
                    // Direct parse
                    ReadManifest(DwfXml.ManifestFileName);
                }
                else
                {
                    // Standard package parse: https://www.w3.org/TR/2003/CR-dwf-package-20031016/#relationships

                    string[] relationshipQualifiersNames = { "Relationships", "Relationship" };
                    // The lambdas below read values[0] as the Type and values[1] as the Target,
                    // matching the order of this array.
                    string[] relationshipQualifierAttributes = { "Type", "Target" };

                    // Find out what is the Document Sequence
                    string docSequenceEntry = null;
                    XMLElementPropertiesExtractor p = new XMLElementPropertiesExtractor(relationshipQualifiersNames, relationshipQualifierAttributes);
                    // Assigned on every match, so if several document sequence relationships exist
                    // the last one parsed wins.
                    p.onElementParsed = values =>
                    {
                        if (values[0] == DwfXml.RelationshipType_DocumentSequence)
                            docSequenceEntry = values[1];
                    };

                    ZipEntry entry = zipPackage.GetEntry("_rels/.rels");
                    if (entry == null)
                        throw new Exception("Missing relationships data");

                    using (Stream esDocSeqEntryRelations = zipPackage.GetInputStream(entry))
                    {
                        p.Process(esDocSeqEntryRelations);
                    }
                    if(string.IsNullOrEmpty(docSequenceEntry))
                        throw new Exception("Invalid relationships data");

                    // Retrieve the manifest from the docSequence package
                    string manifestEntry = null;
                    // The handler is replaced on the same extractor, so the second pass looks only
                    // for the document relationship.
                    p.onElementParsed = values =>
                    {
                        if (values[0] == DwfXml.RelationshipType_Document)
                            manifestEntry = values[1];
                    };

                    // Builds the relationship entry name from the sequence target, e.g.
                    // "dwf/doc.seq" and "/dwf/doc.seq" both give "_rels/dwf/doc.seq.rels".
                    entry = zipPackage.GetEntry(string.Format("_rels{0}.rels", (docSequenceEntry.StartsWith("/") ? docSequenceEntry : "/" + docSequenceEntry)));
                    if (entry == null)
                        throw new Exception("Missing document sequence data");

                    using (Stream esManifestEntryRelations = zipPackage.GetInputStream(entry))
                    {
                        p.Process(esManifestEntryRelations);
                    }
                    if (string.IsNullOrEmpty(manifestEntry))
                        throw new Exception("Invalid document sequence data");

                    // The relationship target may start with a slash; ReadManifest strips it
                    // through FixHRef.
                    ReadManifest(manifestEntry);
                }
            }
            catch (Exception e)
            {
                // Any failure is only printed, so the object is still returned with whatever lists
                // were filled before the error.
                Console.Write(e.ToString());
            }
        }

        /// <summary>
        /// The handler gets OnBegin, then every object definition entry, then every global content
        /// entry, then every section content entry, then OnEnd. Any exception is printed and stops
        /// the run, so OnEnd is skipped when reading fails. The package's file is closed at the end
        /// either way.
        /// </summary>
        public void ParseAllObjectDefinitions(IParseDWFWriteHandler dwfWriterHandler)
        {
            try
            {
                Stopwatch watch = new Stopwatch();

                watch.Start();
                dwfWriterHandler.OnBegin();
                watch.Stop();

                // Reports only the time spent in OnBegin.
                Console.Write("\nOpen DB completed in: {0} ms\n", watch.ElapsedMilliseconds);
                watch.Reset();

                // One timing spans all three reader passes.
                watch.Start();

                DWFObjectDefinitionReader od = new DWFObjectDefinitionReader(dwfWriterHandler);
                foreach (string entryName in objectDefinitionEntryNames)
                {
                    // Each entry stream is disposed before the next entry is opened.
                    using (Stream stream = GetZipStreamForEntry(entryName))
                    {
                        od.ProcessFile(stream);
                    }
                }

                DWFGlobalContentReader globalContrentProcessor = new DWFGlobalContentReader(dwfWriterHandler);
                foreach (string entryName in globalContentEntryNames)
                {
                    using (Stream stream = GetZipStreamForEntry(entryName))
                    {
                        globalContrentProcessor.ProcessFile(stream);
                    }
                }

                DWFSectionContentReader sectionContentProcessor = new DWFSectionContentReader(dwfWriterHandler);
                foreach (string entryName in sectionContentEntryNames)
                {
                    using (Stream stream = GetZipStreamForEntry(entryName))
                    {
                        sectionContentProcessor.ProcessFile(stream);
                    }
                }

                watch.Stop();

                Console.Write("\nTotal elapsed time: {0} ms\n", watch.ElapsedMilliseconds);
                watch.Reset();

                watch.Start();

                // Timed separately so the final store step is reported on its own.
                dwfWriterHandler.OnEnd();

                watch.Stop();

                Console.Write("\nStore db completed in: {0} ms", watch.ElapsedMilliseconds);

            }
            catch (Exception e)
            {
                Console.Write(e.ToString());
            }
            finally
            {
                if (zipPackage != null)
                    zipPackage.Close();
            }
        }
    }
}
