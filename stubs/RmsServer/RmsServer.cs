// Stand-in for the RMS server that delta4n's Downloader talks to, which is not here. It serves a
// data folder laid out as DATA/HOST/APP/... on http://127.0.0.1:8080/tweb/deltaManifest:
//   ?name=HOST  the TSSDeltaAppList of HOST's apps: ID = the app folder's name, Name = that name
//               plus ".tml", Version = the newest file time in the folder, in Java milliseconds
//   ?id=ID      the app's archive: a zip of its folder, made when asked
//   mono RmsServer.exe DATA
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml.Serialization;
using ICSharpCode.SharpZipLib.Zip;
using talvivia.schema.delta;

namespace talvivia.rms
{
    public class RmsServer
    {
        public const string PREFIX = "http://127.0.0.1:8080/tweb/";

        private readonly string mDataDir;
        private readonly HttpListener mListener = new HttpListener();

        public RmsServer(string pDataDir)
        {
            mDataDir = Path.GetFullPath(pDataDir);
            mListener.Prefixes.Add(PREFIX);
        }

        public static int Main(string[] pArgs)
        {
            if (pArgs.Length != 1 || !Directory.Exists(pArgs[0]))
            {
                Console.Error.WriteLine("usage: mono RmsServer.exe DATA_FOLDER");
                return 1;
            }
            RmsServer server = new RmsServer(pArgs[0]);
            server.Start();
            Console.WriteLine("RMS stand-in serving " + server.mDataDir + " at " + PREFIX + "deltaManifest");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        public void Start()
        {
            mListener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            mListener.Close();
        }

        private void Serve()
        {
            while (mListener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = mListener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Answer(context);
                }
                catch (Exception e)
                {
                    context.Response.StatusCode = 500;
                    Console.Error.WriteLine(e);
                }
                context.Response.Close();
            }
        }

        private void Answer(HttpListenerContext pContext)
        {
            HttpListenerResponse response = pContext.Response;
            string host = pContext.Request.QueryString["name"];
            string id = pContext.Request.QueryString["id"];
            if (!pContext.Request.Url.AbsolutePath.EndsWith("/deltaManifest"))
            {
                response.StatusCode = 404;
            }
            else if (host != null)
            {
                response.ContentType = "text/xml";
                new XmlSerializer(typeof(TSSDeltaAppList)).Serialize(response.OutputStream, GetList(host));
            }
            else if (id != null && FindApp(id) != null)
            {
                response.ContentType = "application/zip";
                string zip = Path.GetTempFileName();
                new FastZip().CreateZip(zip, FindApp(id), true, null);
                byte[] bytes = File.ReadAllBytes(zip);
                File.Delete(zip);
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            else
            {
                response.StatusCode = 404;
            }
        }

        internal TSSDeltaAppList GetList(string pHost)
        {
            List<TSSDeltaApp> apps = new List<TSSDeltaApp>();
            string hostDir = Path.Combine(mDataDir, pHost);
            if (Directory.Exists(hostDir))
            {
                foreach (string appDir in Directory.GetDirectories(hostDir))
                {
                    string id = Path.GetFileName(appDir);
                    apps.Add(new TSSDeltaApp { ID = id, Name = id + ".tml", Path = string.Empty, Version = GetVersion(appDir).ToString() });
                }
            }
            return new TSSDeltaAppList { TSSDeltaApp = apps.ToArray() };
        }

        private string FindApp(string pID)
        {
            foreach (string hostDir in Directory.GetDirectories(mDataDir))
            {
                string appDir = Path.Combine(hostDir, pID);
                if (Directory.Exists(appDir) && Path.GetFileName(appDir) == pID)
                {
                    return appDir;
                }
            }
            return null;
        }

        private static long GetVersion(string pAppDir)
        {
            DateTime newest = Directory.GetLastWriteTimeUtc(pAppDir);
            foreach (string file in Directory.GetFiles(pAppDir, "*", SearchOption.AllDirectories))
            {
                DateTime time = File.GetLastWriteTimeUtc(file);
                if (time > newest) newest = time;
            }
            return (long)(newest - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }
    }
}
