using System;
using System.IO;
using System.Net;
using System.Text;
using HttpStatusCode = SSMono.Net.HttpStatusCode;

namespace CompactListener
{
    public interface IHttpModule
    {
        void ActivateGET(HttpProcessorWebRequest HttpReq);
        void ActivatePOST(HttpProcessorWebRequest HttpReq);
        void ActivateSOAP(HttpProcessorWebRequest HttpReq, string localAsmx, string method, string[] parameterNames, string[] parameterValues);
    }

    public class HttpRequestUri
    {
        /// <summary>
        /// The request's Host header, port included.
        /// </summary>
        public string Host { get; private set; }

        /// <summary>
        /// The folders before the page, without leading or trailing slash.
        /// </summary>
        public string Dir { get; private set; }

        /// <summary>
        /// The page; a segment after it is the method name, read from AbsoluteUri.
        /// </summary>
        public string File { get; private set; }

        public string AbsoluteUri { get; private set; }

        public string RequestContent { get; private set; }

        public HttpRequestUri(string host, string rawUrl, string requestContent)
        {
            Host = host;
            AbsoluteUri = "http://" + host + rawUrl;
            RequestContent = requestContent;

            int queryStart = rawUrl.IndexOf('?');
            string[] segments = (queryStart < 0 ? rawUrl : rawUrl.Substring(0, queryStart)).Trim('/').Split('/');

            // The page is the last segment with a dot, as a method name has none. The raw path is
            // kept, so a ".." segment reaches the module, which refuses it.
            int page = segments.Length - 1;
            while (page > 0 && !segments[page].Contains("."))
            {
                page--;
            }
            File = segments[page];
            Dir = String.Join("/", segments, 0, page);
        }
    }

    public class HttpProcessorWebRequest
    {
        private readonly HttpListenerResponse response;
        private bool answered;

        public HttpRequestUri RequestUri { get; private set; }

        /// <summary>
        /// The request's media type without parameters; it also types the answer.
        /// </summary>
        public string MimeType { get; set; }

        public string CharacterSet { get; set; }

        public HttpProcessorWebRequest(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            response = context.Response;

            using (StreamReader reader = new StreamReader(request.InputStream, request.ContentEncoding))
            {
                RequestUri = new HttpRequestUri(request.UserHostName, request.RawUrl, reader.ReadToEnd());
            }

            if (request.ContentType != null)
            {
                string[] parts = request.ContentType.Split(';');
                MimeType = parts[0].Trim();
                for (int i = 1; i < parts.Length; i++)
                {
                    string[] parameter = parts[i].Split('=');
                    if (parameter.Length == 2 && parameter[0].Trim().ToLower() == "charset")
                    {
                        CharacterSet = parameter[1].Trim().Trim('"');
                    }
                }
            }
        }

        /// <summary>
        /// Sends the answer and ends the request. A request is answered once: a later answer is
        /// dropped.
        /// </summary>
        public void Answer(HttpStatusCode status, string mimeType, string characterSet, string body)
        {
            if (answered)
            {
                return;
            }

            byte[] content = Encoding.GetEncoding(characterSet).GetBytes(body);
            answered = true;
            response.StatusCode = (int)status;
            response.ContentType = mimeType + "; charset=" + characterSet;
            response.ContentLength64 = content.Length;
            response.OutputStream.Write(content, 0, content.Length);
            response.Close();
        }
    }

    public class HttpBaseModule
    {
        /// <summary>
        /// Answers 200, typed as the request was, or as UTF-8 XML when it named no type.
        /// </summary>
        public void SendBaseResponse(HttpProcessorWebRequest HttpReq, string body)
        {
            HttpReq.Answer(HttpStatusCode.OK,
                           String.IsNullOrEmpty(HttpReq.MimeType) ? "text/xml" : HttpReq.MimeType,
                           String.IsNullOrEmpty(HttpReq.CharacterSet) ? "utf-8" : HttpReq.CharacterSet,
                           body);
        }
    }

    public static class HttpErrors
    {
        public static void Error(ref HttpProcessorWebRequest HttpReq, string message, HttpStatusCode status)
        {
            HttpReq.Answer(status, "text/plain", "utf-8", message);
        }

        public static void InternalServerError(ref HttpProcessorWebRequest HttpReq, string message)
        {
            Error(ref HttpReq, message, HttpStatusCode.InternalServerError);
        }
    }
}
