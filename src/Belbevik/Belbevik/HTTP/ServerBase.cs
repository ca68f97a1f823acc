/*
 * Defines the data passed between request parsing and response writing. RequestStruct holds a
 * request's method, URL, arguments, headers and body. ResponseStruct holds status, headers and
 * either body bytes or an open file stream. The enums name the request parser's states and the
 * response codes.
 */
using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;


namespace Belbevik.HTTP
{
    enum RState
    {
        METHOD,
        URL,
        URLPARM,
        URLVALUE,
        VERSION,
        HEADERKEY,
        HEADERVALUE,
        BODY,
        OK
    }

    public struct RequestStruct
    {
        public string Method;
        public string URL;
        public string Version;
        public Hashtable Args;
        public Boolean Execute;


        public Hashtable Headers;
        
        public int BodySize;
        public byte[] BodyData;
    }

    /// <summary>
    /// The values equal the HTTP status codes, so a cast to int gives the number stored in status.
    /// </summary>
    enum RespState
    {
        OK = 200,
        BAD_REQUEST = 400,
        NOT_FOUND = 404
    }

    public struct ResponseStruct
    {
        public int status;
        public string version;
        
        public Hashtable Headers;
        
        public int BodySize;
        public byte[] BodyData;

        /// <summary>
        /// Set for a found file; when it is null, the body comes from BodyData.
        /// </summary>
        public FileStream fs;

    }
}
