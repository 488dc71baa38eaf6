/*
 * Sends HTTP requests through HttpWebRequest and attaches the stored credentials to every request
 * as "user" and "pass" headers. GetAsync issues a blocking GET with one timeout value. Upload and
 * UpdateObj each build a multipart/form-data body in memory with one of the two private builders
 * and POST it with a matching boundary and content length. The constructor only stores the
 * credentials, so any method can be called right after construction, and every call creates its
 * own request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace TelnoRex
{
    public class HttpClient : IDisposable
    {
        /// <summary>
        /// Set the first time Dispose(bool) runs, so later calls skip its body.
        /// </summary>
        private bool disposedValue;
        /// <summary>
        /// Holds the request from the most recent GetAsync call and is replaced on each call.
        /// </summary>
        private HttpWebRequest _client;
        private string _username;
        private string _password;

        public Dictionary<string, string> DefaultRequestHeaders { get; set; }

        /// <summary>
        /// Produces one text part named "prompt" that holds contentField, followed by the closing
        /// delimiter; line ends come from WriteLine, so they follow Environment.NewLine.
        /// </summary>
        private byte[] BuildMultipartFormContent(string contentField, string boundary)
        {
            using (MemoryStream formDataStream = new MemoryStream())
            {
                StreamWriter writer = new StreamWriter(formDataStream);
                writer.WriteLine("--" + boundary);
                writer.WriteLine("Content-Disposition: form-data; name=\"prompt\"");
                writer.WriteLine();
                writer.WriteLine(contentField);
                writer.WriteLine("--" + boundary + "--");
                // The writer buffers text, so without this flush ToArray would miss part or all of
                // the body.
                writer.Flush();
                return formDataStream.ToArray();
            }
        }


        /// <summary>
        /// Produces one part named "file" whose filename is the last segment of filePath, followed
        /// by the raw file bytes copied in 4096-byte chunks and then the closing delimiter.
        /// </summary>
        private byte[] BuildMultipartFormData(string filePath, string boundary)
        {
            using(MemoryStream formDataStream = new MemoryStream())
            {
                StreamWriter writer = new StreamWriter(formDataStream);
                writer.WriteLine("--" + boundary);
                writer.WriteLine("Content-Disposition: form-data; name=\"file\"; filename=\"" + Path.GetFileName(filePath) + "\"");
                writer.WriteLine("Content-Type: application/octet-stream");
                writer.WriteLine();
                // The part headers must reach formDataStream before the file bytes are written to
                // it directly; without this flush the buffered headers would land after the file
                // content.
                writer.Flush();
                using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    byte[] buffer = new byte[4096];
                    int bytesRead;
                    while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        formDataStream.Write(buffer, 0, bytesRead);
                    }
                    fileStream.Close();
                }
                // Ends the file content with a line break so the closing delimiter starts on its
                // own line.
                writer.WriteLine();
                writer.WriteLine("--" + boundary + "--");
                writer.Flush();
                return formDataStream.ToArray();
            }
        }

        public HttpClient(string aUsername, string aPassword)
        {
            _username = aUsername;
            _password = aPassword;
        }
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                }

                disposedValue = true;
            }
        }
        void IDisposable.Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Blocks until the response arrives. aTimeout is in milliseconds and limits both the wait
        /// for the response and stream reads and writes. The caller owns the returned response and
        /// must dispose it.
        /// </summary>
        public HttpWebResponse GetAsync(string aUrl, int aTimeout)
        {
            _client = (HttpWebRequest)WebRequest.Create(aUrl); 
            _client.Method = "GET";
            _client.Headers.Add("user", _username);
            _client.Headers.Add("pass", _password);
            _client.Timeout = aTimeout;
            _client.ReadWriteTimeout = aTimeout;

            return (HttpWebResponse)_client.GetResponse();
        }

        public HttpWebResponse Upload(string uri, string filePath)
        {
            // The boundary is 27 dashes plus the current clock ticks in hex; the body's delimiter
            // lines prefix it with two more dashes.
            string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
            byte[] requestData = BuildMultipartFormData(filePath, boundary);



            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Headers.Add("user", _username);
            request.Headers.Add("pass", _password);
            request.Method = "POST";
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            // Set from the whole prebuilt buffer before the request stream is opened, so it must
            // equal the number of bytes written below.
            request.ContentLength = requestData.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(requestData, 0, requestData.Length);
                stream.Close();
            }
            return (HttpWebResponse)request.GetResponse();
        }

        /// <summary>
        /// Sends base64Json as the value of the "prompt" form field, using the same request steps
        /// as Upload.
        /// </summary>
        public HttpWebResponse UpdateObj(string uri, string base64Json)
        {
            string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
            byte[] requestData = BuildMultipartFormContent(base64Json, boundary);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Headers.Add("user", _username);
            request.Headers.Add("pass", _password);
            request.Method = "POST";
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.ContentLength = requestData.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(requestData, 0, requestData.Length);
                stream.Close();
            }
            return (HttpWebResponse)request.GetResponse();
        }

    }
}
