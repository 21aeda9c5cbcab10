// Stand-in for the game's update server, for trying and testing the launcher on this machine.
// Usage: mono UpdateServer.exe <release-folder> <port> <version> [obsolete path...]
// Each GET /release.json signs a release built from the files now under the folder with release-key.xml
// (beside this program); GET /files/<path> serves that file; anything else is 404.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

static class UpdateServer
{
    static void Main(string[] args)
    {
        string folder = Path.GetFullPath(args[0]);
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        RSA key = RSA.Create(); SHA256 sha = SHA256.Create();
        key.FromXmlString(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "release-key.xml")));
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + args[1] + "/");
        listener.Start();
        Console.WriteLine("Serving " + folder + " as version " + args[2] + " on port " + args[1]);
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath), file;
            byte[] body = null;
            if (path == "/release.json")
            {
                var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(name => new
                {
                    path = name.Substring(folder.Length + 1).Replace('\\', '/'), size = new FileInfo(name).Length,
                    sha256 = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(name))).Replace("-", "").ToLowerInvariant()
                });
                string payload = serializer.Serialize(new { version = args[2], files = files, obsolete = args.Skip(3) });
                byte[] signature = key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                body = Encoding.UTF8.GetBytes(serializer.Serialize(new { payload = payload, signature = Convert.ToBase64String(signature) }));
            }
            else if (path.StartsWith("/files/") && File.Exists(file = Path.Combine(folder, path.Substring(7)))) body = File.ReadAllBytes(file);
            if (body == null) context.Response.StatusCode = 404;
            else context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
