/*
 * Downloads one URL to a local file and reports the outcome through the process exit code. Main
 * takes six positional arguments (username, password, authorization type, download type, URL,
 * target path) and logs all of them except the password to a file in the temp folder. It adds a
 * "ZWS" Authorization header built from an HMAC-SHA1 signature or from the base64 password.
 * GRAPHIC downloads are saved as raw bytes, while any other type is decoded as UTF-8 text. The
 * exit code is 0 on success, the HTTP status when the server answered with an error, and -1
 * otherwise.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace DownloadHelper
{
    class Program
    {
        static int Main(string[] args)
        {
            string tempLogFile = Path.Combine(Path.GetTempPath(), "Zoller2Eureka", "dwhelper.txt");
            using (StreamWriter sw = File.AppendText(tempLogFile))
            {
                sw.WriteLine("*********************************");
                sw.WriteLine(DateTime.Now.ToString("dddd, dd MMMM yyyy HH:mm:ss"));
                // The arguments are indexed before the try block, so fewer than six arguments
                // throws instead of returning -1.
                sw.WriteLine("Username: " + args[0]);
                sw.WriteLine("AuthorizationType: " + args[2]);
                sw.WriteLine("DownloadType: " + args[3]);
                sw.WriteLine("Url: " + args[4]);
                sw.WriteLine("FilePath: " + args[5]);
            }


            string username = args[0];
            string password = args[1];
            // Int32.Parse also runs outside the try block; any value other than 1 or 2 sends no
            // Authorization header.
            int authorizationType = Int32.Parse(args[2]);
            string downloadType = args[3];
            Uri uri = new Uri(args[4]);
            string filePath = args[5];
            string requestUri = uri.AbsolutePath;
            string usernameb64 = Base64Encode(username);

            try
            {
                if (downloadType == "GRAPHIC")
                {
                    using (WebClient webClient = new WebClient())
                    {
                        if (authorizationType == 2) //HMAC
                        {
                            // The same RFC 1123 string goes into the signed text and the
                            // x-zws-date header, so the server can rebuild the signature from the
                            // request.
                            string httpDate = DateTime.Now.ToUniversalTime().ToString("r");
                            // The signed text is the method, date and path joined by newlines, and
                            // the order must match the server's.
                            string sign = string.Format("GET\n{0}\n{1}", httpDate, requestUri);
                            string signb64 = HMACSHA1(password, sign);

                            webClient.Headers[HttpRequestHeader.Authorization] = string.Format("ZWS {0}:{1}", usernameb64, signb64);
                            webClient.Headers.Set("x-zws-date", httpDate);
                        }
                        else if (authorizationType == 1) //PLAIN
                        {
                            string passwordb64 = Base64Encode(password);
                            webClient.Headers[HttpRequestHeader.Authorization] = string.Format("ZWS {0}:{1}", usernameb64, passwordb64);
                        }

                        byte[] data = webClient.DownloadData(uri);
                        string fileDir = Path.GetDirectoryName(filePath);
                        // GetDirectoryName returns "" for a bare file name, which means the
                        // current directory, so nothing is created.
                        if (fileDir != "" && !Directory.Exists(fileDir))
                        {
                            Directory.CreateDirectory(fileDir);
                        }
                        // FileMode.Create truncates an existing file before the bytes are written.
                        using (FileStream stream = new FileStream(filePath, FileMode.Create))
                        {
                            stream.Write(data, 0, data.Length);
                            stream.Close();
                        }
                    }
                }
                else
                {
                    HttpWebRequest httpWebRequest = WebRequest.CreateHttp(uri);
                    // Here the date reaches the server through the Date header, so the signed date
                    // below is derived from that same property.
                    httpWebRequest.Date = DateTime.Now;

                    if (authorizationType == 2) //HMAC
                    {
                        string httpDate = httpWebRequest.Date.ToUniversalTime().ToString("r");
                        string sign = string.Format("GET\n{0}\n{1}", httpDate, requestUri);
                        string signb64 = HMACSHA1(password, sign);
                        httpWebRequest.Headers.Add(HttpRequestHeader.Authorization, string.Format("ZWS {0}:{1}", usernameb64, signb64));
                    }
                    else if (authorizationType == 1) //PLAIN
                    {
                        string passwordb64 = Base64Encode(password);
                        httpWebRequest.Headers.Add(HttpRequestHeader.Authorization, string.Format("ZWS {0}:{1}", usernameb64, passwordb64));
                    }
                    using (HttpWebResponse httpResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                    using (Stream stream = httpResponse.GetResponseStream())
                    using (StreamReader streamReader = new StreamReader(stream, Encoding.UTF8))
                    {
                        string result = streamReader.ReadToEnd();
                        // Opened only once the whole response is read, so a failed download leaves
                        // an existing file as it was.
                        using (StreamWriter file = new StreamWriter(filePath))
                        {
                            // WriteLine adds a line terminator after the response text.
                            file.WriteLine(result);
                        }
                    }
                    httpWebRequest = null;
                }
            }
            catch (WebException ex)
            {
                HttpWebResponse httpResponse = ex.Response as HttpWebResponse;
                using (StreamWriter sw = File.AppendText(tempLogFile))
                {
                    sw.WriteLine("ErrorResponse: " + ex.Message);
                }
                // For example, a 401 reply exits with 401, while a failure with no response, such
                // as a refused connection, exits with -1.
                return httpResponse != null ? (int)httpResponse.StatusCode : -1;
            }
            catch (Exception ex)
            {
                using (StreamWriter sw = File.AppendText(tempLogFile))
                {
                    sw.WriteLine("ErrorResponse: " + ex.Message);
                }
                return -1;
            }
            // This is reached only when no exception was thrown in either branch.
            using (StreamWriter sw = File.AppendText(tempLogFile))
            {
                sw.WriteLine("Response OK");
            }
            return 0;
        }

        public static string Base64Encode(string plainText)
        {
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }
        /// <summary>
        /// The UTF-8 bytes of the password are the key, and the 20-byte SHA-1 MAC comes back as 28
        /// base64 characters.
        /// </summary>
        public static string HMACSHA1(string key, string dataToSign)
        {
            var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(key));
            var signBytes = Encoding.UTF8.GetBytes(dataToSign);
            return Convert.ToBase64String(hmac.ComputeHash(signBytes));
        }
    }
}
