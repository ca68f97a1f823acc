/*
 * Defines the WCF plumbing for moving files and scene data between processes over TCP. Three
 * factory methods build custom bindings that pair binary message encoding with a TCP transport,
 * two of them streamed. EvStream is handed to WCF as a message body and raises progress events as
 * WCF pulls bytes from it. The message contracts carry one Stream in the body and put metadata in
 * SOAP headers. The data contracts and plain classes hold status, error and export-request
 * information.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Evvirel.CommunicationInterface
{
    public class ShareBinding
    {


        /// <summary>
        /// Streamed TCP binding for large transfers: the received message size is effectively
        /// unlimited, while MaxBufferSize caps only the part WCF buffers in streamed mode, i.e. the
        /// headers.
        /// </summary>
        public static Binding CreateStreamingBinding()
        {
            var binding = new TcpTransportBindingElement();
            
            binding.TransferMode = TransferMode.Streamed;
            binding.MaxReceivedMessageSize = long.MaxValue;
            binding.MaxBufferSize = 65536;
            var encoder = new BinaryMessageEncodingBindingElement();

            return new CustomBinding(encoder, binding)
            {
                ReceiveTimeout = TimeSpan.FromMinutes(50d),
                SendTimeout = TimeSpan.FromMinutes(50d)
            }; // This means that connection may have no activity for upto 50 minutes. If there is no activity for 50 minutes connection will die on it's own.


        }

        /// <summary>
        /// Same as the streaming binding but with default message-size quotas, so large incoming
        /// bodies are rejected by those defaults.
        /// </summary>
        public static Binding CreateBinding()
        {
            var binding = new TcpTransportBindingElement();

          
            binding.TransferMode = TransferMode.Streamed;
            var encoder = new BinaryMessageEncodingBindingElement();


            return new CustomBinding(encoder, binding)
            {
                ReceiveTimeout = TimeSpan.FromMinutes(50d),
                SendTimeout = TimeSpan.FromMinutes(50d)
            }; // This means that connection may have no activity for upto 50 minutes. If there is no activity for 50 minutes connection will die on it's own.

        }

        /// <summary>
        /// Buffered transfer mode and default timeouts, so whole messages are held in memory.
        /// </summary>
        public static Binding CreateBinding2()
        {
            var binding = new TcpTransportBindingElement();

            var encoder = new BinaryMessageEncodingBindingElement();

            return new CustomBinding(encoder, binding);
        }




    }

    //https://social.msdn.microsoft.com/Forums/vstudio/en-US/87e62b58-076a-43c1-8ae7-69564cfe6b68/wcf-streaming-data-to-client-example-needed-?forum=wcf#0c9dc353-480b-4499-8b42-e670a23ec33f
    public class EvStream : FileStream
    {

        /// <summary>
        /// A second handle on the same file; every Read goes through this one, not through the base
        /// stream.
        /// </summary>
        private FileStream inStream;
        public  Guid m_guid_item;

        public EvStream(string filePath, FileMode mode, FileAccess access, Guid guid_item) : base(filePath, mode, access)
        {
            inStream = File.OpenRead(filePath);
            m_guid_item = guid_item;
            readed = 0;
        }

        /// <summary>
        /// Running total of bytes returned to the caller, kept as double for the progress
        /// comparison.
        /// </summary>
        private double readed = 0;
        private uint chunk = 0; // let report about each 5% of readed data 

        public delegate void OnRead(Guid lient_guid, uint readed, uint length);
        public event OnRead OnReadEvent;

        /// <summary>
        /// Fires OnReadEvent at most once per call, whenever the total read passes the next
        /// threshold, which then moves on by one twentieth of the file length. Example with a
        /// 1000-byte file and 100-byte reads: first call, 100 &gt; 0 fires and the threshold
        /// becomes 50; second call, 200 &gt; 50 fires and it becomes 100. When reads exceed 5% the
        /// threshold lags, so every read fires. A file under 20 bytes adds 0, so every read fires.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) // <= This function is called multiple times
        {
            var wrote = inStream.Read(buffer, offset, count);
            
            readed = readed + wrote;
            if (OnReadEvent != null && readed > chunk)
            {
                OnReadEvent(m_guid_item, (uint)readed, (uint)inStream.Length);
                chunk = chunk + (uint)inStream.Length/20;
            }
            return wrote;
        }


        /// <summary>
        /// Both handles must be released, or the file stays open after WCF finishes reading.
        /// </summary>
        public override void Close()
        {
            inStream.Close();
            base.Close();
        }

        protected override void Dispose(bool disposing)
        {
            inStream.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// The body must be the only Stream member for streamed WCF messages, so name, length and
    /// client id travel as headers that the receiver must process.
    /// </summary>
    [MessageContract()]
    public class RemoteFileInfo : IDisposable
    {
        [MessageHeader(MustUnderstand = true)]
        public string FileName;

        [MessageHeader(MustUnderstand = true)]
        public long Length;

        [MessageHeader(MustUnderstand = true)]
        public Guid m_client_guid;

        [MessageBodyMember()]
        public Stream FileByteStream;


        /// <summary>
        /// Setting the field to null makes a second Dispose a no-op.
        /// </summary>
        public void Dispose()
        {
            if (this.FileByteStream != null)
            {
                FileByteStream.Close();
                this.FileByteStream = null;
            }
        }

    }




    /// <summary>
    /// Same shape as RemoteFileInfo: the client id and length go in headers, and the scene bytes go
    /// in the single streamed body.
    /// </summary>
    [MessageContract()]
    public class SceneStream : IDisposable
    {


        [MessageHeader(MustUnderstand = true)]
        public Guid client_guid;

        [MessageHeader(MustUnderstand = true)]
        public long lenght { get; set; }


        [MessageBodyMember(Order = 1)]
        public Stream FileByteStream;


        public void Dispose()
        {
            if (this.FileByteStream != null)
            {
                FileByteStream.Close();
                this.FileByteStream = null;
            }
        }

    }

    [DataContract()]
    public class isDataAvailable
    {
        [DataMember()]
        public bool hasClients { get; set; }

        [DataMember()]
        public string tempSerDataFile { get; set; }
    }

    [DataContract()]
    public class RemotError
    {
        [DataMember()]
        public Guid clientId
        {
            get; set;
        }

        [DataMember()]
        public string ErrorMessageShort
        {
            get; set;
        }


        [DataMember()]
        public string ErrorMessageFull
        {
            get; set;
        }

    }


    public class ExportElement
    {
        public string modelName { get; set; } 

        public int descendantsCount { get; set; }
        public string previewFilePath { get; set; }
        public string documentName { get; set; }
    }




    [DataContract]
    public class ExportRequest2
    {
        /// <summary>
        /// Has no DataMember attribute, so it is not serialized and stays null on the receiving
        /// side.
        /// </summary>
        public Process m_process;         

        [DataMember]
        public Guid bossId { get; set; } 

        [DataMember]
        public Guid nw_clientId { get; set; } 

        [DataMember]
        public string fileName { get; set; }

        [DataMember]
        public string cadForExport { get; set; }

        [DataMember]
        public List<string> rootItemsForExport { get; set; }

        [DataMember]
        public string initialPoint { get; set; }

    }

    /// <summary>
    /// Not a data contract, so it is never sent as a WCF message body in the code shown.
    /// </summary>
    public class ExportRequest
    {
        public Guid m_appId { get; set; } // id процесса донора.

        public string m_filePath { get; set; }

        public List<ExportElement> m_rootItemsForExport { get; set; }

        public bool isApproved { get; set; }
    }


    public class PointInformation
    {
        public System.Collections.ObjectModel.ObservableCollection<string> cads { get; set; }
        public double mem_total { get; set; }
        public double mem_free { get; set; }
        public string version { get; set; }
        public bool isActive { get; set; }
    }
}
