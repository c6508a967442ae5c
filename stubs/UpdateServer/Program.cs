// A small working replacement for the vendor's update server, which can't be had here.
// It zips the package folder given on the command line and serves the update feed and that zip:
//   dotnet run --project stubs/UpdateServer -- <package folder> [prefix]
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;

namespace UpdateServer
{
    public class Program
    {
        public static void Main(String[] args)
        {
            String prefix = args.Length > 1 ? args[1] : "http://localhost:8080/";
            String zipPath = Path.Combine(Path.GetTempPath(), "popups_package.zip");
            File.Delete(zipPath);
            ZipFile.CreateFromDirectory(args[0], zipPath);
            byte[] package = File.ReadAllBytes(zipPath);

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Listening on " + prefix);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                String request = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath;
                byte[] body = null;

                if (request == "GET /version.xml")
                {
                    body = Encoding.UTF8.GetBytes("<item><url>" + prefix + "popups_package.zip</url></item>");
                }
                else if (request == "GET /popups_package.zip")
                {
                    body = package;
                }
                else
                {
                    context.Response.StatusCode = 404;
                }

                if (body != null)
                {
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                context.Response.Close();
            }
        }
    }
}
