// Stand-in for the tool-data web service that DownloadHelper downloads from, which can't be had here.
// It answers GET <path> with the file at that path below a folder, 404 where there is none, and,
// started with a username and password, 401 unless the "ZWS" Authorization header is the plain or
// the HMAC-SHA1 form that the service expects.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace ZwsServer
{
    class Program
    {
        // ZwsServer <folder> <port> [<username> <password>]
        static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[1] + "/");
            listener.Start();
            Console.WriteLine("Listening on http://127.0.0.1:" + args[1] + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;
                string path = request.Url.AbsolutePath;
                string file = Path.Combine(args[0], Uri.UnescapeDataString(path).TrimStart('/'));
                string date = request.Headers["x-zws-date"] ?? request.Headers["Date"];
                if (args.Length >= 4 && !Authorized(request.Headers["Authorization"], args[2], args[3], date, path))
                {
                    response.StatusCode = 401;
                }
                else if (!File.Exists(file))
                {
                    response.StatusCode = 404;
                }
                else
                {
                    byte[] data = File.ReadAllBytes(file);
                    response.OutputStream.Write(data, 0, data.Length);
                }
                Console.WriteLine("GET " + path + " " + response.StatusCode);
                response.Close();
            }
        }

        static bool Authorized(string header, string username, string password, string date, string path)
        {
            string prefix = "ZWS " + Convert.ToBase64String(Encoding.UTF8.GetBytes(username)) + ":";
            string plain = prefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(password));
            byte[] sign = HMACSHA1.HashData(Encoding.UTF8.GetBytes(password), Encoding.UTF8.GetBytes("GET\n" + date + "\n" + path));
            return header == plain || header == prefix + Convert.ToBase64String(sign);
        }
    }
}
