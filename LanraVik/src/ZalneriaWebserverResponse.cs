/*
 * Describes an HTTP response as a status line, a header map and a body, starting as a 200 HTML
 * reply. IsHandled and IsEmpty404 classify a response by whether its content and headers are left
 * blank. StatusCode reads the numeric code back out of the status line.
 */
using System.Collections.Generic;
 
namespace LanraVik
{
    public class ZalneriaWebserverResponse
    {
        public const string Status_OK = "HTTP/1.1 200 OK";
        public const string Status_NotFound = "HTTP/1.1 404 Not Found";
        public const string Status_NoContent = "HTTP/1.1 204 No Content";
        public const string Status_MovedPermanently = "HTTP/1.1 301 Moved Permanently";
        public const string Status_Found = "HTTP/1.1 302 Found";
        public const string Status_SeeOther = "HTTP/1.1 303 See Other";
        public const string Status_BadRequest = "HTTP/1.1 400 Bad Request";
        public const string Status_Forbidden = "HTTP/1.1 403 Forbidden";
        public const string Status_InternalServerError = "HTTP/1.1 500 Internal Server Error";
        
        /// <summary>
        /// The initializer sets Header to null after the constructor has added Content-Type, so
        /// this shared instance satisfies IsEmpty404.
        /// </summary>
        public static readonly ZalneriaWebserverResponse Empty404 = new ZalneriaWebserverResponse { Status = ZalneriaWebserverResponse.Status_NotFound, Content = null, Header = null };

        private string content = "";
        private Dictionary<string, string> header = new Dictionary<string, string>();
        private bool convertToUtf8 = true;
        private string status = Status_OK;
        public ZalneriaWebserverResponse()
        {
            // The header field initializer has already run, so every new response carries a UTF-8
            // HTML content type.
            Header["Content-Type"] = "text/html; charset=utf-8";
        }
        public string Content
        {
            get { return content; }
            set { content = value; }
        }
        public Dictionary<string, string> Header
        {
            get
            {
                return header;
            }
            set
            {
                header = value;
            }
        }
        public bool ConvertToUtf8
        {
            get { return convertToUtf8; }
            set { convertToUtf8 = value; } 
        }
        public bool IsHandled
        {
            get
            {
                // False only for a null body, no headers and status 200; a freshly built response
                // has Content "" and a Content-Type header, so it counts as handled.
                return !(Content == null && (header == null || header.Count <= 0) && status == Status_OK);
            }
        }
        public bool IsEmpty404
        {
            get
            {
                return (Content == null && (header == null || header.Count <= 0) && status == Status_NotFound);
            }
        }
        
        public string Status
        {
            get { return status; }
            set { status = value; }
        }

        public int StatusCode
        {
            get
            {
                try
                {
                    // Takes the second space-separated token, so "HTTP/1.1 404 Not Found" gives
                    // 404; a null status, or one without a numeric second token, is logged and
                    // reported as 500.
                    return int.Parse(Status.Split(' ')[1]);
                }
                catch (System.Exception ex)
                {
                    System.Console.WriteLine(ex);
                    return 500;
                }
            }
        }
    }
}
