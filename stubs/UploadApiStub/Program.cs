// Stand-in for the real upload REST API, which can't be had here: it takes what UploadManager
// posts to {endpoint}/apiupload and stores each file with its form fields in a folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace UploadApiStub
{
    static class Program
    {
        static string apiKey;
        static string storeFolder;

        /// <summary>
        /// Usage: UploadApiStub.exe PORT API_KEY FOLDER
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: UploadApiStub.exe PORT API_KEY FOLDER");
                return 2;
            }
            apiKey = args[1];
            storeFolder = Path.GetFullPath(args[2]);
            Directory.CreateDirectory(storeFolder);

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
            listener.Start();
            Console.WriteLine("Upload API stand-in listening on 127.0.0.1:{0}, storing in {1}", args[0], storeFolder);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                // One thread a request: the program's login probe may open a request and never send
                // its body, which must not hold up the uploads after it.
                new Thread(() => Handle(context)) { IsBackground = true }.Start();
            }
        }

        static void Handle(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                if (request.HttpMethod != "POST" || request.Url.AbsolutePath.TrimEnd('/') != "/apiupload")
                {
                    Answer(context, 404, "Not Found", "detail", "No such resource: " + request.HttpMethod + " " + request.Url.AbsolutePath);
                    return;
                }
                if (request.Headers["X-API-KEY"] != apiKey)
                {
                    Answer(context, 401, "Unauthorized", "detail", "Credentials are not valid");
                    return;
                }

                Match boundary = Regex.Match(request.ContentType ?? "", "boundary=\"?([^\";]+)");
                byte[] body;
                using (MemoryStream ms = new MemoryStream())
                {
                    request.InputStream.CopyTo(ms);
                    body = ms.ToArray();
                }

                byte[] fileContent = null;
                string fileName = null;
                StringBuilder fields = new StringBuilder();
                if (boundary.Success)
                {
                    foreach (byte[] part in SplitParts(body, Encoding.ASCII.GetBytes("--" + boundary.Groups[1].Value)))
                    {
                        int headerEnd;
                        int contentStart = FindHeaderEnd(part, out headerEnd);
                        if (contentStart < 0) continue;
                        string headers = Encoding.UTF8.GetString(part, 0, headerEnd);
                        Match name = Regex.Match(headers, "[; ]name=\"([^\"]*)\"");
                        Match file = Regex.Match(headers, "filename=\"([^\"]*)\"");
                        byte[] content = new byte[part.Length - contentStart];
                        Array.Copy(part, contentStart, content, 0, content.Length);
                        if (file.Success)
                        {
                            fileName = Path.GetFileName(file.Groups[1].Value);
                            fileContent = content;
                        }
                        else if (name.Success)
                            fields.AppendLine(name.Groups[1].Value + "=" + Encoding.UTF8.GetString(content).TrimEnd('\r', '\n'));
                    }
                }

                if (string.IsNullOrEmpty(fileName))
                {
                    Answer(context, 400, "Bad Request", "detail", "The request holds no file part.");
                    return;
                }

                string target = Path.Combine(storeFolder, fileName);
                File.WriteAllBytes(target, fileContent);
                File.WriteAllText(target + ".fields", fields.ToString());
                Console.WriteLine("Stored {0} ({1} bytes)", target, fileContent.Length);
                Answer(context, 200, "OK", "message", "File " + fileName + " is stored.");
            }
            catch (Exception ex)
            {
                // A client that drops its request ends up here.
                Console.WriteLine("Request not completed: {0}", ex.Message);
                try { context.Response.Abort(); } catch { }
            }
        }

        /// <summary>
        /// The parts between the boundary lines, each without the line ending before the next
        /// boundary; CRLF and LF line endings are both accepted.
        /// </summary>
        static List<byte[]> SplitParts(byte[] body, byte[] delimiter)
        {
            List<byte[]> parts = new List<byte[]>();
            int start = IndexOf(body, delimiter, 0);
            while (start >= 0)
            {
                int from = start + delimiter.Length;
                if (from + 1 < body.Length && body[from] == '-' && body[from + 1] == '-') break;
                int next = IndexOf(body, delimiter, from);
                if (next < 0) break;
                from = SkipLineEnding(body, from);
                int to = next;
                if (to > from && body[to - 1] == '\n') to--;
                if (to > from && body[to - 1] == '\r') to--;
                byte[] part = new byte[Math.Max(0, to - from)];
                Array.Copy(body, from, part, 0, part.Length);
                parts.Add(part);
                start = next;
            }
            return parts;
        }

        /// <summary>
        /// Where the content of a part starts, after its first empty line; -1 when there is none.
        /// </summary>
        static int FindHeaderEnd(byte[] part, out int headerEnd)
        {
            for (int i = 0; i < part.Length; i++)
            {
                if (part[i] != '\n') continue;
                int next = i + 1;
                if (next < part.Length && part[next] == '\r') next++;
                if (next < part.Length && part[next] == '\n')
                {
                    headerEnd = i;
                    return next + 1;
                }
            }
            headerEnd = 0;
            return -1;
        }

        static int SkipLineEnding(byte[] data, int i)
        {
            if (i < data.Length && data[i] == '\r') i++;
            if (i < data.Length && data[i] == '\n') i++;
            return i;
        }

        static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (int i = from; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return i;
            }
            return -1;
        }

        static void Answer(HttpListenerContext context, int status, string title, string textName, string text)
        {
            string json = "{\"status\":\"" + status + "\",\"title\":\"" + title + "\",\"" + textName + "\":\"" +
                          text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"}";
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
