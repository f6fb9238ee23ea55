/*
 * Fetches a URL over HTTP and returns the body as one string, or null on any error.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace ws
{
    internal class Request
    {
        private Uri url;
        private WebRequest wRequest;

        public Request(string url)
        {
            this.url = new Uri(url);
        }

        /// <summary>
        /// The connect timeout and the read timeout are both 6 seconds. Lines are joined without
        /// their line breaks, and the final null from ReadLine appends nothing. Exceptions are
        /// printed and become null, which MessagesClient treats as a timeout.
        /// </summary>
        public static string getString(string url)
        {
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
            httpWebRequest.Timeout = 6 * 1000;
            httpWebRequest.ReadWriteTimeout = 6 * 1000;
            try
            {
                StreamReader response = new StreamReader(httpWebRequest.GetResponse().GetResponseStream());
                string dataResponse = "";
                StringBuilder result = new StringBuilder("");
                while (dataResponse != null)
                {
                    dataResponse = response.ReadLine();
                    result.Append(dataResponse);
                }
                response.Close();
                return result.ToString();
            }
            catch (Exception e) { Console.WriteLine(e.Message); }
            return null;
        }
    }
}
