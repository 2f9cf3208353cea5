/*
 * Serves the byte arrays in Files over HTTP on a free loopback port, looked up by the request path
 * without its leading slash. List fills Files with one zip per version and with an XML version
 * file that points at those zips. Serve answers each request on the listener's callback and rearms
 * the callback first. Tests build addresses from Url and may edit Files directly to make a
 * download fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Tests
{
    /// <summary>
    /// A web server on 127.0.0.1 for the update tests: it serves the app's version file and the
    /// update files it is given, and 404 for anything else.
    /// </summary>
    internal sealed class UpdateServer : IDisposable
    {
        public const string AppName = "Restorer";
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Read by the listener callback while the test thread writes to it. Keys are file names
        /// relative to Url.
        /// </summary>
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly string Url;

        public UpdateServer()
        {
            // Url ends with a slash, so file names can be appended to it directly.
            Url = "http://127.0.0.1:" + FreePort() + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _listener.BeginGetContext(Serve, null);
        }

        public static int FreePort()
        {
            // Binding to port 0 lets the OS pick a free port, which is read back and then released
            // for the HttpListener to take.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static string Md5(byte[] content)
        {
            // Lower-case hex of the MD5 hash, the same format that List writes into filechecksum.
            return Convert.ToHexStringLower(MD5.HashData(content));
        }

        public static byte[] Content(string version)
        {
            // Each version's zip content is the text "update " followed by its version, so tests
            // can compute the expected bytes.
            return Encoding.UTF8.GetBytes("update " + version);
        }

        /// <summary>
        /// Lists each entry "2.1.0.0 Yes" as a version with its file on this server, whose content
        /// this server holds; checksum "bad" gives a wrong checksum.
        /// </summary>
        public void List(params string[] entries)
        {
            var xml = new StringBuilder("<app name=\"" + AppName + "\">");
            foreach (var entry in entries)
            {
                var parts = entry.Split(' ');
                // The version needs at least four dot-separated parts, because ver1 to ver4 are
                // filled from indexes 0 to 3.
                var ver = parts[0].Split('.');
                var file = AppName + "-" + parts[0] + ".zip";
                Files[file] = Content(parts[0]);
                var checksum = parts.Length > 2 ? parts[2] : Md5(Files[file]);
                xml.AppendFormat("<version ver1=\"{0}\" ver2=\"{1}\" ver3=\"{2}\" ver4=\"{3}\" date=\"20240115\">", ver[0], ver[1], ver[2], ver[3]);
                // The second word goes into allowuse unchanged, for example Yes, No, Beta or
                // Undesirable.
                xml.AppendFormat("<fullfilename>{0}{1}</fullfilename><filechecksum>{2}</filechecksum><allowuse>{3}</allowuse><note>notes {4}</note></version>",
                    Url, file, checksum, parts[1], parts[0]);
            }
            // The version file is rewritten on each call, while zips from earlier calls stay in
            // Files.
            Files[AppName + ".version"] = Encoding.UTF8.GetBytes(xml.Append("</app>").ToString());
        }

        private void Serve(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(result);
                // Accepting the next request before serving this one keeps the listener answering
                // while a response is being written.
                _listener.BeginGetContext(Serve, null);
            }
            catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                // These are raised once Dispose has closed the listener, which ends the chain of
                // callbacks.
                return;
            }
            byte[] content;
            if (Files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out content))
            {
                context.Response.OutputStream.Write(content, 0, content.Length);
            }
            else
            {
                // An unknown path gets a 404 with an empty body.
                context.Response.StatusCode = 404;
            }
            context.Response.Close();
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
