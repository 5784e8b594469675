// Stand-in for the cloud download function and its blob store that DownloadFileFromAzureService
// asks for a package link (GET <function url>?key=&isReleased=|versionMajor=&versionMinor=&code=[&hwId=])
// and then downloads from. It answers from the .lix files of one folder, whose names are
//   <key>_<major>.<minor>_<hwid>_<released|proto>.lix     (the key may itself hold '_')
// Replies: {"url": ...} for one match, a selector {"SoftwareNumber", "Variations": [{"HwId", "HwIdDesc"}]}
// when several hardware ids match and no hwId was given, 404 when none matches, 401 for a wrong code.
// The url (GET /files/<file name> on the same listener) serves the file. Bound to 127.0.0.1 only.
// It also stands in for the tool's version check function (GET /api/version?code=&vMajor=&vMinor=&fwMajor=&fwMinor=):
// it answers the url of the newest installer pt_<major>_<minor>_<fwMajor>_<fwMinor>.exe of the folder when
// that is newer than the version asked about (tool version first, then firmware), an empty body otherwise.
// Usage: LixCloud <port> <folder> <function code>      function at http://127.0.0.1:<port>/api/download
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace LixCloud
{
    class LixEntry
    {
        public string Path;
        public string Key;
        public int Major;
        public int Minor;
        public int HwId;
        public bool Released;
    }

    class Program
    {
        const string FunctionPath = "/api/download";
        const string VersionPath = "/api/version";
        const string FilesPath = "/files/";

        static int Main(string[] args)
        {
            if (args.Length != 3 || !int.TryParse(args[0], out int port) || !Directory.Exists(args[1]))
            {
                Console.Error.WriteLine("Usage: LixCloud <port> <folder of .lix files> <function code>");
                return 2;
            }
            string folder = Path.GetFullPath(args[1]);
            string code = args[2];

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"LixCloud: function at http://127.0.0.1:{port}{FunctionPath}, files from {folder}");

            var stopped = new TaskCompletionSource();
            using var sigInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stopped.TrySetResult(); });
            using var sigTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stopped.TrySetResult(); });

            while (true)
            {
                var next = listener.GetContextAsync();
                if (Task.WaitAny(next, stopped.Task) == 1)
                    break;
                HttpListenerContext ctx;
                try
                {
                    ctx = next.Result;
                }
                catch (AggregateException)
                {
                    continue;
                }
                Task.Run(() => Handle(ctx, folder, code, port));
            }
            listener.Abort();
            Console.WriteLine("LixCloud: stopped");
            return 0;
        }

        static void Handle(HttpListenerContext ctx, string folder, string code, int port)
        {
            var req = ctx.Request;
            var resp = ctx.Response;
            try
            {
                string path = req.Url.AbsolutePath;
                if (req.HttpMethod == "GET" && path == FunctionPath)
                {
                    var (status, body) = Answer(req.QueryString, folder, code, port);
                    Console.WriteLine($"{req.Url.PathAndQuery} -> {status} {body}");
                    Reply(resp, status, "application/json", Encoding.UTF8.GetBytes(body));
                }
                else if (req.HttpMethod == "GET" && path == VersionPath)
                {
                    var (status, body) = AnswerVersion(req.QueryString, folder, code, port);
                    Console.WriteLine($"{req.Url.PathAndQuery} -> {status} {body}");
                    Reply(resp, status, "text/plain", Encoding.UTF8.GetBytes(body));
                }
                else if (req.HttpMethod == "GET" && path.StartsWith(FilesPath))
                {
                    string name = Uri.UnescapeDataString(path.Substring(FilesPath.Length));
                    string file = Path.Combine(folder, name);
                    bool ok = name == Path.GetFileName(name) && (name.EndsWith(".lix") || name.EndsWith(".exe")) && File.Exists(file);
                    Console.WriteLine($"{path} -> {(ok ? 200 : 404)}");
                    if (ok)
                        Reply(resp, 200, "application/octet-stream", File.ReadAllBytes(file));
                    else
                        Reply(resp, 404, "text/plain", Encoding.UTF8.GetBytes("Not found"));
                }
                else
                {
                    Reply(resp, 404, "text/plain", Encoding.UTF8.GetBytes("Not found"));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                try { Reply(resp, 500, "text/plain", Encoding.UTF8.GetBytes(ex.Message)); } catch (Exception) { }
            }
        }

        static void Reply(HttpListenerResponse resp, int status, string contentType, byte[] body)
        {
            resp.StatusCode = status;
            resp.ContentType = contentType;
            resp.ContentLength64 = body.Length;
            resp.OutputStream.Write(body, 0, body.Length);
            resp.Close();
        }

        /// <summary>
        /// isReleased=true: released files only, latest version; isReleased=false ("latest prototype
        /// version" in the caller): prototype files only, latest version; versionMajor+versionMinor:
        /// that version, released or not (released preferred). hwId narrows to that hardware id.
        /// </summary>
        static (int, string) Answer(System.Collections.Specialized.NameValueCollection q, string folder, string code, int port)
        {
            if (q["code"] != code)
                return (401, Error("Unauthorized"));

            string key = q["key"];
            if (string.IsNullOrEmpty(key))
                return (400, Error("key is required"));

            int? hwId = null;
            if (q["hwId"] != null)
            {
                if (!int.TryParse(q["hwId"], out int h))
                    return (400, Error("hwId must be a number"));
                hwId = h;
            }

            IEnumerable<LixEntry> matches = Scan(folder).Where(e => e.Key == key);
            if (q["versionMajor"] != null || q["versionMinor"] != null)
            {
                if (!int.TryParse(q["versionMajor"], out int major) || !int.TryParse(q["versionMinor"], out int minor))
                    return (400, Error("versionMajor and versionMinor must be numbers"));
                matches = matches.Where(e => e.Major == major && e.Minor == minor);
            }
            else
            {
                bool.TryParse(q["isReleased"], out bool released);
                matches = matches.Where(e => e.Released == released);
            }
            if (hwId != null)
                matches = matches.Where(e => e.HwId == hwId);

            var list = matches.ToList();
            if (list.Count == 0)
                return (404, Error("No file matches"));

            var hwIds = list.Select(e => e.HwId).Distinct().OrderBy(h => h).ToList();
            if (hwIds.Count > 1)
            {
                var selector = new
                {
                    SoftwareNumber = key,
                    Variations = hwIds.Select(h => new { HwId = h, HwIdDesc = "Hardware id " + h }).ToList()
                };
                return (200, JsonSerializer.Serialize(selector));
            }

            var best = list.OrderByDescending(e => e.Major).ThenByDescending(e => e.Minor).ThenByDescending(e => e.Released).First();
            return (200, JsonSerializer.Serialize(new Dictionary<string, string> { ["url"] = FileUrl(port, best.Path) }));
        }

        static (int, string) AnswerVersion(System.Collections.Specialized.NameValueCollection q, string folder, string code, int port)
        {
            if (q["code"] != code)
                return (401, "Unauthorized");
            long? asked = VersionKey(new[] { q["vMajor"], q["vMinor"], q["fwMajor"], q["fwMinor"] });
            if (asked == null)
                return (400, "vMajor, vMinor, fwMajor and fwMinor must be numbers");

            var newest = Directory.GetFiles(folder, "pt_*.exe")
                .Select(file => (file, key: VersionKey(Path.GetFileNameWithoutExtension(file).Split('_').Skip(1).ToArray())))
                .Where(installer => installer.key != null)
                .OrderByDescending(installer => installer.key)
                .FirstOrDefault();
            if (newest.file == null || newest.key <= asked)
                return (200, string.Empty);
            return (200, FileUrl(port, newest.file));
        }

        /// <summary>
        /// The url under which the files path of this listener serves the file.
        /// </summary>
        static string FileUrl(int port, string file)
        {
            return $"http://127.0.0.1:{port}{FilesPath}{Uri.EscapeDataString(Path.GetFileName(file))}";
        }

        /// <summary>
        /// major, minor, fwMajor, fwMinor (each a byte, as the tool reads them) as one comparable number.
        /// </summary>
        static long? VersionKey(string[] parts)
        {
            if (parts.Length != 4)
                return null;
            long key = 0;
            foreach (var part in parts)
            {
                if (!byte.TryParse(part, out byte value))
                    return null;
                key = key * 256 + value;
            }
            return key;
        }

        static string Error(string message)
        {
            return JsonSerializer.Serialize(new { message });
        }

        /// <summary>
        /// Reads the folder on each request; names not of the pattern are skipped.
        /// </summary>
        static IEnumerable<LixEntry> Scan(string folder)
        {
            foreach (var path in Directory.GetFiles(folder, "*.lix"))
            {
                var parts = Path.GetFileNameWithoutExtension(path).Split('_');
                if (parts.Length < 4)
                    continue;
                var version = parts[parts.Length - 3].Split('.');
                string flag = parts[parts.Length - 1];
                if (version.Length != 2 || !int.TryParse(version[0], out int major) || !int.TryParse(version[1], out int minor)
                    || !int.TryParse(parts[parts.Length - 2], out int hwId) || (flag != "released" && flag != "proto"))
                    continue;
                yield return new LixEntry
                {
                    Path = path,
                    Key = string.Join("_", parts.Take(parts.Length - 3)),
                    Major = major,
                    Minor = minor,
                    HwId = hwId,
                    Released = flag == "released"
                };
            }
        }
    }
}
