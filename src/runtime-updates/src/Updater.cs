/*
 * Downloads, checks and installs a new game release under Root, then makes it the active one.
 * Check fetches a signed release description from the mirror, and Parse checks its RSA signature
 * against an embedded public key and the ranges of its fields. Install downloads the listed parts
 * into a single zip and checks its size and SHA-256. It then extracts only the allowed files into
 * a staging folder, checks them against the package's checksum list and moves the folder into
 * place. current.txt names the active release folder, and Current and Revision read it back.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

/// <summary>
/// Filled by JavaScriptSerializer from the signed payload, matching fields by name; Parse enforces
/// the ranges before any field is used.
/// </summary>
public class ReleaseInfo
{
    public int revision;
    public string version;
    public long size;
    public string sha256;
    public string[] parts;
}

/// <summary>
/// Both fields are Base64 text; the signature covers the exact decoded payload bytes, which hold
/// the ReleaseInfo JSON.
/// </summary>
public class SignedRelease
{
    public string payload;
    public string signature;
}

/// <summary>
/// Gives every request a 20-second timeout for the response and for each read or write on the
/// stream.
/// </summary>
public class TimedClient : WebClient
{
    protected override WebRequest GetWebRequest(Uri uri)
    {
        WebRequest request = base.GetWebRequest(uri);
        request.Timeout = 20000;
        HttpWebRequest http = request as HttpWebRequest;
        if (http != null) http.ReadWriteTimeout = 20000;
        return request;
    }
}

public class Updater
{
    /// <summary>
    /// File names are appended directly to this value, so an override from the environment must end
    /// with a slash.
    /// </summary>
    public static readonly string Site = Environment.GetEnvironmentVariable("OUTCAST_MIRROR") ?? "http://m1.release-mirror.example:25726/";
    public readonly string Root;

    public Updater(string root)
    {
        // Made absolute so later path checks and the drive lookup in Install do not depend on the
        // working directory.
        Root = Path.GetFullPath(root);
        Directory.CreateDirectory(Root);
    }

    /// <summary>
    /// Returns the active release folder, or null if the pointer is missing or malformed, either
    /// game file is absent, or any read fails.
    /// </summary>
    public string Current
    {
        get
        {
            try
            {
                string name = File.ReadAllText(Path.Combine(Root, "current.txt")).Trim();
                // The strict pattern keeps the pointer from naming anything but a release folder
                // directly inside Root.
                if (!Regex.IsMatch(name, "^release-[0-9]+-[a-f0-9]+$")) return null;
                string dir = Path.Combine(Root, name);
                return File.Exists(Path.Combine(dir, "game", "OutcastRuntime.exe")) &&
                    File.Exists(Path.Combine(dir, "game", "OutcastRP.pck")) ? dir : null;
            }
            catch { return null; }
        }
    }

    public int Revision
    {
        get
        {
            // When Current is null, Path.Combine throws and the catch returns 0, so a broken or
            // missing install counts as revision 0.
            try { return int.Parse(File.ReadAllText(Path.Combine(Current, "revision.txt"))); }
            catch { return 0; }
        }
    }

    public static ReleaseInfo Parse(byte[] envelope)
    {
        // Oversized responses are rejected before any decoding or deserialization.
        if (envelope.Length > 65536) throw new IOException("Слишком большой ответ сервера.");
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        SignedRelease signed = serializer.Deserialize<SignedRelease>(Encoding.UTF8.GetString(envelope));
        byte[] payload = Convert.FromBase64String(signed.payload), signature = Convert.FromBase64String(signed.signature);

        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
        {
            rsa.PersistKeyInCsp = false;
            using (StreamReader reader = new StreamReader(typeof(Updater).Assembly.GetManifestResourceStream("release-public-key")))
                rsa.FromXmlString(reader.ReadToEnd());
            // The signature is checked on the raw payload bytes before they are deserialized, so
            // an unsigned payload is never parsed as ReleaseInfo.
            if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature))
                throw new IOException("Подпись обновления недействительна.");
        }

        ReleaseInfo info = serializer.Deserialize<ReleaseInfo>(Encoding.UTF8.GetString(payload));
        // Accepts revision of at least 1, a size from 1 byte to 2,000,000,000 bytes, 1 to 100
        // parts and a 64-character hex hash.
        if (info.revision < 1 || info.size < 1 || info.size > 2000000000L || info.parts == null || info.parts.Length < 1 || info.parts.Length > 100 ||
            !Regex.IsMatch(info.sha256 ?? "", "^[a-fA-F0-9]{64}$")) throw new IOException("Некорректное описание версии.");
        // Part names are limited to the pc-digits-digits.bin form because each one is appended to
        // Site as a URL path.
        foreach (string part in info.parts) if (!Regex.IsMatch(part ?? "", "^pc-[0-9]+-[0-9]+\\.bin$")) throw new IOException("Некорректный адрес обновления.");
        return info;
    }

    public async Task<ReleaseInfo> Check()
    {
        using (TimedClient downloader = new TimedClient())
        {
            // The tick count makes every URL unique so caches cannot serve a stale description;
            // Task.Run keeps the blocking download off the caller.
            byte[] data = await Task.Run(() => downloader.DownloadData(Site + "pc-release.json?t=" + DateTime.UtcNow.Ticks));
            return Parse(data);
        }
    }

    /// <summary>
    /// Returns 64 lowercase hex characters with the dashes of BitConverter removed.
    /// </summary>
    public static string Hash(string file)
    {
        using (FileStream stream = File.OpenRead(file))
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    public static void Verify(string dir)
    {
        string[] lines = File.ReadAllLines(Path.Combine(dir, "checksums.txt"));
        // Exactly two lines of the form hash|path are expected, one for each game file.
        if (lines.Length != 2) throw new IOException("Неполный список файлов.");

        foreach (string line in lines)
        {
            string[] item = line.Split('|');
            if (item.Length != 2 || (item[1] != "game/OutcastRuntime.exe" && item[1] != "game/OutcastRP.pck")) throw new IOException("Некорректный список файлов.");
            if (!Hash(Path.Combine(dir, item[1])).Equals(item[0], StringComparison.OrdinalIgnoreCase))
                throw new IOException("Повреждён файл: " + item[1]);
        }
    }

    public async Task Install(ReleaseInfo info, Action<int, string> progress, CancellationToken cancel)
    {
        // An equal revision is accepted, so the current release can be reinstalled.
        if (info.revision < Revision) throw new IOException("Сервер предлагает устаревшую версию.");
        cancel.ThrowIfCancellationRequested();

        DriveInfo drive = new DriveInfo(Path.GetPathRoot(Root));
        // Needs the package size plus 1,100,000,000 bytes; for example a 400,000,000-byte package
        // needs 1,500,000,000 bytes free.
        if (drive.AvailableFreeSpace < info.size + 1100000000L) throw new IOException("Для установки нужно минимум 1,5 ГБ свободного места.");

        // One random id names the zip, the staging folder and the final release folder, so runs
        // never share paths.
        string id = Guid.NewGuid().ToString("N"), zip = Path.Combine(Root, "download-" + id + ".zip"), stage = Path.Combine(Root, "staging-" + id);
        Directory.CreateDirectory(stage);

        try
        {
            long done = 0;
            using (FileStream output = new FileStream(zip, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
            {
                foreach (string partName in info.parts)
                {
                    cancel.ThrowIfCancellationRequested();
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Site + partName);
                    request.Timeout = 20000;
                    request.ReadWriteTimeout = 20000;
                    // Aborting the request on cancellation interrupts GetResponse, which does not
                    // observe the token itself.
                    CancellationTokenRegistration abort = cancel.Register(() => request.Abort());
                    try
                    {
                        using (HttpWebResponse response = (HttpWebResponse)await Task.Run(() => request.GetResponse()))
                        using (Stream body = response.GetResponseStream())
                        {
                            byte[] buffer = new byte[81920];
                            int n;
                            while ((n = await body.ReadAsync(buffer, 0, buffer.Length, cancel)) > 0)
                            {
                                done += n;
                                // done counts bytes across all parts, so an over-long download
                                // fails as soon as it passes the declared size.
                                if (done > info.size) throw new IOException("Неверный размер пакета.");
                                await output.WriteAsync(buffer, 0, n, cancel);
                                // The download fills 0 to 85 percent; for example 600 MB of 1200
                                // MB gives 600*85/1200 = 42.
                                progress((int)(done * 85 / info.size), "Загрузка: " + (done / 1048576) + " / " + (info.size / 1048576) + " МБ");
                            }
                        }
                    }
                    finally { abort.Dispose(); }
                }
            }

            cancel.ThrowIfCancellationRequested();
            progress(88, "Проверяем подлинность пакета…");
            await Task.Run(delegate
            {
                // Length and hash are checked only after all parts are joined, since the sha256
                // describes the whole package.
                if (new FileInfo(zip).Length != info.size || !Hash(zip).Equals(info.sha256, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Пакет загружен не полностью или повреждён.");
            }, cancel);

            cancel.ThrowIfCancellationRequested();
            progress(92, "Устанавливаем игру…");
            await Task.Run(delegate
            {
                using (ZipArchive archive = ZipFile.OpenRead(zip))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        cancel.ThrowIfCancellationRequested();
                        if (entry.FullName.EndsWith("/")) continue;
                        // Only these four names may be extracted, so no entry can write outside
                        // the staging folder.
                        if (entry.FullName != "game/OutcastRuntime.exe" && entry.FullName != "game/OutcastRP.pck" &&
                            entry.FullName != "checksums.txt" && entry.FullName != "GODOT-LICENSE.txt") throw new IOException("Лишний файл в пакете.");
                        if (entry.Length > 1000000000L) throw new IOException("Слишком большой файл.");
                        string target = Path.Combine(stage, entry.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // Overwrite is false, so a repeated entry name throws instead of replacing
                        // a file already extracted.
                        entry.ExtractToFile(target, false);
                    }
                }
                // Compares the extracted game files with the checksum list shipped inside the same
                // package.
                Verify(stage);
            }, cancel);

            cancel.ThrowIfCancellationRequested();
            // Revision reads this file from the active folder to compare against the next offered
            // release.
            File.WriteAllText(Path.Combine(stage, "revision.txt"), info.revision.ToString());
            File.WriteAllText(Path.Combine(stage, "version.txt"), info.version);

            string folder = "release-" + info.revision + "-" + id;
            // The folder is complete before the pointer changes, so current.txt never names a
            // half-installed release.
            Directory.Move(stage, Path.Combine(Root, folder));
            string pointer = Path.Combine(Root, "current.txt"), next = pointer + ".new";
            File.WriteAllText(next, folder);
            // File.Replace switches an existing pointer in one step; on the first install there is
            // nothing to replace.
            if (File.Exists(pointer)) File.Replace(next, pointer, null); else File.Move(next, pointer);
            foreach (string old in Directory.GetDirectories(Root, "release-*"))
                if (Path.GetFileName(old) != folder) try { Directory.Delete(old, true); } catch { }
            progress(100, "Версия " + info.version + " установлена. Можно играть.");
        }
        finally
        {
            // After a successful move the staging folder no longer exists, so cleanup only removes
            // leftovers from a failed or cancelled run.
            if (File.Exists(zip)) File.Delete(zip);
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
        }
    }
}
