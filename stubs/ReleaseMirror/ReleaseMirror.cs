// Stand-in for the release mirror (Updater.Site), a server outside the launcher, for development and tests.
// It builds a release for real: a zip of game/OutcastRuntime.exe (the runtime stand-in beside this program),
// a blank game/OutcastRP.pck and checksums.txt, split into parts pc-<revision>-<n>.bin; it signs the payload
// with the private half of the development release key and serves pc-release.json and the parts on 127.0.0.1.
// Usage: mono ReleaseMirror.exe <revision> <version> [port, 25726 by default]
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

public static class ReleaseMirror
{
    public static byte[] Envelope(string payload)
    {
        byte[] data = Encoding.UTF8.GetBytes(payload);
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
        using (StreamReader reader = new StreamReader(typeof(ReleaseMirror).Assembly.GetManifestResourceStream("release-private-key")))
        {
            rsa.FromXmlString(reader.ReadToEnd());
            return Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { payload = Convert.ToBase64String(data), signature = Convert.ToBase64String(rsa.SignData(data, "SHA256")) }));
        }
    }

    private static string Hash(byte[] data)
    {
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    private static void Main(string[] args)
    {
        int revision = int.Parse(args[0]);
        byte[] runtime = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OutcastRuntime.exe")), pack = new byte[0];
        MemoryStream zip = new MemoryStream();
        using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            string checksums = Hash(runtime) + "|game/OutcastRuntime.exe\n" + Hash(pack) + "|game/OutcastRP.pck\n";
            foreach (var file in new[] { Tuple.Create("game/OutcastRuntime.exe", runtime), Tuple.Create("game/OutcastRP.pck", pack), Tuple.Create("checksums.txt", Encoding.UTF8.GetBytes(checksums)) })
                using (Stream entry = archive.CreateEntry(file.Item1).Open()) entry.Write(file.Item2, 0, file.Item2.Length);
        }
        byte[] release = zip.ToArray();
        string[] parts = new string[3];
        int step = release.Length / parts.Length + 1;
        Dictionary<string, byte[]> served = new Dictionary<string, byte[]>();
        for (int n = 0; n < parts.Length; n++)
        {
            parts[n] = "pc-" + revision + "-" + (n + 1) + ".bin";
            served["/" + parts[n]] = release.Skip(n * step).Take(step).ToArray();
        }
        served["/pc-release.json"] = Envelope(new JavaScriptSerializer().Serialize(new { revision, version = args[1], size = release.LongLength, sha256 = Hash(release), parts }));

        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + (args.Length > 2 ? args[2] : "25726") + "/");
        listener.Start();
        Console.WriteLine("Serving version " + args[1] + " (revision " + revision + ") on " + listener.Prefixes.First());
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            byte[] body;
            if (served.TryGetValue(context.Request.Url.AbsolutePath, out body)) context.Response.OutputStream.Write(body, 0, body.Length);
            else context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }
}
