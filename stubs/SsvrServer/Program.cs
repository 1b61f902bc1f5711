// Stand-in for the SSVR backend (Settings.ssvrListUrl), which cannot be had here.
// Written from its callers, DownloadHandler and SSVRService: it serves the cameras
// found in its data folder, one sub-folder each with a settings.json, a pictures
// folder and a distributor logo; files/ holds sponsor logos and hotspot icons.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SsvrServer
{
    class Program
    {
        static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://+:80/ssvr/";
            string dataDir = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));
            string prefixPath = prefix.Substring(prefix.IndexOf('/', prefix.IndexOf("://") + 3));

            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("SSVR stand-in on {0}, data in {1}", prefix, dataDir);

            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Serve(context, prefixPath, dataDir);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        static void Serve(HttpListenerContext context, string prefixPath, string dataDir)
        {
            var request = context.Request;
            string baseUrl = request.Url.GetLeftPart(UriPartial.Authority) + prefixPath;
            string relative = Uri.UnescapeDataString(request.Url.AbsolutePath.Substring(prefixPath.Length));
            Console.WriteLine("{0} {1}", request.HttpMethod, request.Url);

            if (relative == "list")
            {
                Reply(context, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(CameraList(dataDir, baseUrl, request.QueryString["mode"] == "best")));
                return;
            }

            string[] parts = relative.Split('/');
            string file = parts.Length == 2 && parts[1] == "settings"
                ? Path.Combine(dataDir, parts[0], "settings.json")
                : Path.Combine(dataDir, Path.Combine(parts));
            if (!File.Exists(file))
            {
                context.Response.StatusCode = 404;
                return;
            }
            if (Path.GetFileName(file) == "settings.json")
            {
                Reply(context, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(File.ReadAllText(file).Replace("{base}", baseUrl)));
                return;
            }
            Reply(context, "application/octet-stream", File.ReadAllBytes(file));
        }

        // The list answer: one record per camera folder, with its newest picture (mode=last) or its best.* picture (mode=best).
        static string CameraList(string dataDir, string baseUrl, bool best)
        {
            var records = new JArray();
            foreach (string cameraDir in Directory.GetDirectories(dataDir).OrderBy(d => d))
            {
                string settingsFile = Path.Combine(cameraDir, "settings.json");
                string picturesDir = Path.Combine(cameraDir, "pictures");
                if (!File.Exists(settingsFile) || !Directory.Exists(picturesDir))
                {
                    continue;
                }
                string camera = Path.GetFileName(cameraDir);
                string[] pictures = Directory.GetFiles(picturesDir);
                string bestPicture = pictures.FirstOrDefault(p => Path.GetFileNameWithoutExtension(p) == "best");
                string picture = best
                    ? bestPicture
                    : pictures.Where(p => p != bestPicture).OrderBy(p => File.GetLastWriteTimeUtc(p)).ThenBy(p => p).LastOrDefault();
                if (picture == null)
                {
                    continue;
                }

                var record = new JObject();
                record["name"] = (string)JObject.Parse(File.ReadAllText(settingsFile))["name"] ?? camera;
                record["settings"] = baseUrl + camera + "/settings";
                string logo = Directory.GetFiles(cameraDir, "distributor*").FirstOrDefault();
                if (logo != null)
                {
                    record["distributor_logo"] = baseUrl + camera + "/" + Path.GetFileName(logo);
                }
                record["image_id"] = ImageId(camera + "/" + Path.GetFileName(picture), File.GetLastWriteTimeUtc(picture));
                record["has_bestshot"] = bestPicture != null ? "1" : "0";
                record["image"] = baseUrl + camera + "/pictures/" + Path.GetFileName(picture);
                records.Add(record);
            }

            var answer = new JObject();
            answer["status"] = "success";
            answer["message"] = null;
            answer["data"] = records;
            return answer.ToString(Formatting.Indented);
        }

        // One number per picture file, a new one when the file is replaced: FNV-1a of its name and write time, never 0.
        static long ImageId(string name, DateTime written)
        {
            ulong hash = 14695981039346656037;
            foreach (char c in name + "@" + written.Ticks)
            {
                hash = (hash ^ c) * 1099511628211;
            }
            return (long)(hash % 999999999) + 1;
        }

        static void Reply(HttpListenerContext context, string contentType, byte[] body)
        {
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
