/*
 * Walks an XML stream along a fixed path of local names, one name per depth from the root. For
 * each element at the end of the path, it copies the requested attributes into an array and passes
 * the array to onElementParsed. The same array is cleared and reused for every match, so a
 * callback that keeps values must copy them. Exceptions are caught and printed, so a malformed
 * stream ends processing without the caller being told.
 */
using System;
using System.Xml;
using System.IO;

namespace dwf {
    public class XMLElementPropertiesExtractor {
        /// <summary>
        /// Holds one slot per entry in Properties, at the same index. An attribute that is absent
        /// on the current element stays null.
        /// </summary>
        private string[] values;

        public string[] NodePath { get; private set; }

        public string[] Properties { get; private set; }

        public XMLElementPropertiesExtractor(string[] _nodePath, string[] _properties) {
            NodePath = _nodePath;
            Properties = _properties;
            // NodePath[0] must name the root element, because the walk indexes NodePath by reader
            // depth.
            values = new string[_properties.Length];
        }

        public System.Action<string[]> onElementParsed = null;

        private void ParseAttributes (XmlReader reader)
		{
			int len = Properties.Length;

            // Clear the strings
            for (int i = 0; i < len; i++)
                values[i] = null;

			Utils.parseAttributes(reader, () => {
				for(int i=0; i<len; i++)
				{
					// Names are compared by LocalName, so the namespace prefix is ignored. If an
					// element repeats a local name, the last matching attribute wins.
					if (Properties[i] == reader.LocalName)
						values[i] = reader.Value;
				}
			});
		}

        public void Process (string fileName) {
            // The file is opened read-only and closed when processing ends, including when the
            // inner Process catches an exception.
            using (var fstream = File.Open (fileName, FileMode.Open, FileAccess.Read))
                Process (fstream);
        }

        public void Process (Stream fstream)
		{
			var xmlReaderSettings = new XmlReaderSettings
			{
				IgnoreWhitespace = true
			};

			try
			{
				using (var reader = XmlReader.Create(fstream, xmlReaderSettings))
				{
					// Attempt at some sort of state machine.
					reader.Read();
					for (; ; )
					{
						// An element matches when its local name equals the path entry for its
						// depth.
						if (reader.LocalName == NodePath[reader.Depth])
						{
							// remotest child
							if (reader.Depth == NodePath.Length -1)
							{
								ParseAttributes(reader);
								
                                if (onElementParsed != null)
                                    onElementParsed(values);

                                // Skip moves past the whole subtree, so the next iteration looks
                                // at the following sibling or at the parent's end tag.
                                reader.Skip();
							}
							else
							{
								// Descends toward the next path name. If there is none, the
								// element is stepped over: an empty element with Read, otherwise
								// by consuming its end tag.
								if (!reader.ReadToDescendant(NodePath[reader.Depth + 1]))
								{
									if (reader.IsEmptyElement)
										reader.Read(); // self-closing element
									else
										reader.ReadEndElement(); // empty element
								}
							}
						}
						else
						{
							// When no sibling with the expected name remains, the reader sits on
							// the parent's end tag. ReadEndElement consumes it and the walk
							// continues at the parent's level. At depth 0 the walk ends.
							if (!reader.ReadToNextSibling(NodePath[reader.Depth]))
							{
								if (reader.Depth == 0)
								{
									// there are no more siblings in the root element,
									// we are done.
									break;
								}

								reader.ReadEndElement();
							}
						}
					}
				}
			}
			catch (System.Exception ex)
			{
				// The exception is written to the console and not rethrown, so any callbacks
				// already made stand and the caller sees a normal return.
				System.Console.Write (ex.ToString ());
			}
		}
    } // class XMLElementPropertiesExtractor
} // namespace dwf
