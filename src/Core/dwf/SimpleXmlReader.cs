using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using vib.Extensions;


namespace dwf
{
  internal abstract class SimpleXmlReader
  {
    //
    // Constructors
    public SimpleXmlReader(IParseDWFWriteHandler _writeHandler)
    {
      if (_writeHandler == null)
        throw new InvalidOperationException("Write handler must not be null");

      writeHandler = _writeHandler;
    }


    //
    // Public methods

    public void ProcessFile(string fileName)
    {
      var fstream = File.Open(fileName, FileMode.Open, FileAccess.Read);
      ProcessFile(fstream);
    }


    public void ProcessFile(Stream fstream)
    {
      // elementDepth is reset on every call, so one reader can process several files in turn.
      // Other fields, such as providerFlags in subclasses, are not reset here.
      elementDepth = 0; // We are going to carefully track the depth to ensure forward compatibility.

      try
      {
        XmlReaderSettings settings = new XmlReaderSettings();
        // Whitespace nodes are dropped so that only Element and EndElement nodes reach the
        // handlers.
        settings.IgnoreWhitespace = true;
        long stream_size = fstream.CanSeek ? fstream.Length : 1; // a zip entry's stream has no length
        using (StreamReader textStreamReader = new System.IO.StreamReader(fstream))
        using (XmlReader xmlreader = XmlReader.Create(textStreamReader, settings))
        {
          reader = xmlreader; // store it because we have the method below it consume this instead of us having to pass it everywhere.

          long file_read_count = 0; // just for notifications.
          Stopwatch stopWatch = new Stopwatch();
          stopWatch.Start();
          // The document is read in a single forward pass. Handlers read attributes from the
          // shared reader while it sits on the current element.
          while (reader.Read())
          {
            // This is a pull based reader, so we proceed at our own pace. We dont know how many items to expect, so we walk through it in a single pass.
            if (reader.NodeType == XmlNodeType.Element)
            {
              NotifyStartElement();
              // A self-closing element produces no EndElement node, so its end is reported here.
              // This keeps elementDepth balanced.
              if (reader.IsEmptyElement)
                NotifyEndElement();
            }
            else if (reader.NodeType == XmlNodeType.EndElement)
            {
              NotifyEndElement();
            }

            ++file_read_count;
            if (0 == (file_read_count % 1000))
            {
              // This is a progress estimate scaled to tenths of a percent. For example, position
              // 250 in a 1000-char stream gives 250.
              long percent_complete = (reader.GetPosition(textStreamReader) * 1000) / stream_size;
            }
          }
          stopWatch.Stop();

          reader = null;
        }
      }
      catch (Exception error)
      {

        // Any exception, including NotImplementedException and "Malformed DWF Contents" from the
        // subclasses, ends the read here. Elements already handed to writeHandler stay delivered.
        Console.Write(error.ToString());
      }
    }

    //
    // Protected methods

    protected void NotifyStartElement()
    {
      NotifyStartElementImpl();
      // elementDepth holds the depth before this element while Impl runs. The root element is
      // therefore case 0 and its children are case 1.
      elementDepth++; // I suppose its an odd interpretation of depth to be incremented after the child element.  Usually this is done on the enter of the child.
    }

    protected void NotifyEndElement()
    {
      // The decrement happens before Impl, so an end element sees the same depth value its start
      // element saw.
      elementDepth--;
      NotifyEndElementImpl();
    }


    //
    // Abstract methods

    protected abstract void NotifyStartElementImpl();
    protected abstract void NotifyEndElementImpl();


    //
    // Members

    protected XmlReader   reader = null;
    protected IParseDWFWriteHandler writeHandler;
    /// <summary>
    /// This is set from the root element's version attribute by subclasses. It stays null if the
    /// root has none.
    /// </summary>
    protected string version;

    protected uint elementDepth;
  }
}
