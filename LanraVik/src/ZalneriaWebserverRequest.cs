/*
 * Plain data holder for an incoming HTTP request: URL, parameters, headers and method.
 */
using System.Collections.Generic;

namespace LanraVik
{
    public class ZalneriaWebserverRequest
    {
        private string url;
        private Dictionary<string,string> parameters;
        /// <summary>
        /// Method defaults to Get, while Parameters and Header stay null until assigned, so readers
        /// must check them.
        /// </summary>
        private HttpRequestType requestType = HttpRequestType.Get;
        private Dictionary<string, string> header;
        
        public string Url
        {
            get { return url; }
            set { url = value; }
        }

        public Dictionary<string,string> Parameters
        {
            get { return parameters; }
            set { parameters = value; }
        }
        public HttpRequestType RequestType
        {
            get { return requestType; }
            set { requestType = value; }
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

    }
}
