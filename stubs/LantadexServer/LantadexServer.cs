// Stand-in for the Lantadex server, which cannot be had here. It answers the calls that LantadexAPI
// makes, over HttpListener, from the users, projects and objects of lantadex.json held in memory.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelnoRex.Stubs
{
    public class LantadexServer
    {
        private HttpListener _listener = new HttpListener();
        private JObject _data;

        public LantadexServer(string aDataFile)
        {
            _data = JObject.Parse(File.ReadAllText(aDataFile));
        }

        public static void Main(string[] aArgs)
        {
            string lPrefix = aArgs.Length > 0 ? aArgs[0] : "8080";
            if (!lPrefix.StartsWith("http"))
            {
                lPrefix = "http://127.0.0.1:" + lPrefix + "/";
            }
            string lDataFile = aArgs.Length > 1 ? aArgs[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lantadex.json");

            new LantadexServer(lDataFile).Start(lPrefix);
            Console.WriteLine("Lantadex stand-in server on " + lPrefix);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(string aPrefix)
        {
            _listener.Prefixes.Add(aPrefix);
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext lContext;
                try
                {
                    lContext = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                string lReply = "";
                JObject lUser = _data["Users"].Children<JObject>().FirstOrDefault(u => (string)u["Username"] == lContext.Request.Headers["user"]);
                if (lUser == null || (string)lUser["Password"] != lContext.Request.Headers["pass"])
                {
                    lContext.Response.StatusCode = 401;
                }
                else
                {
                    try
                    {
                        lReply = Answer(lContext.Request, lUser);
                    }
                    catch (Exception lEx)
                    {
                        lReply = "ERROR: " + lEx.Message;
                    }
                }

                byte[] lBytes = Encoding.UTF8.GetBytes(lReply);
                lContext.Response.ContentLength64 = lBytes.Length;
                lContext.Response.OutputStream.Write(lBytes, 0, lBytes.Length);
                lContext.Response.Close();
            }
        }

        // The path's parts, each unescaped; the final "//" is dropped, so an empty last part stays.
        private static string[] PathParts(HttpListenerRequest aRequest)
        {
            string lPath = aRequest.RawUrl.Substring(1);
            if (lPath.EndsWith("//"))
            {
                lPath = lPath.Substring(0, lPath.Length - 2);
            }
            return lPath.Split('/').Select(Uri.UnescapeDataString).ToArray();
        }

        private string Answer(HttpListenerRequest aRequest, JObject aUser)
        {
            string[] lParts = PathParts(aRequest);

            switch (lParts[0])
            {
                case "GetUserInfo":
                    JObject lInfo = (JObject)aUser.DeepClone();
                    lInfo.Remove("Password");
                    return new JArray(lInfo).ToString(Formatting.None);
                case "ListProjects":
                    return JsonConvert.SerializeObject(_data["Projects"].Select(p => (string)p["Name"] + "|" + Placeholder()));
                case "ListObjects":
                case "ListDashboards":
                    JObject lObjects = new JObject();
                    foreach (JObject lObject in Project(lParts[1])["Objects"])
                    {
                        string lObjectType = (string)lObject["Type"];
                        if (lParts[0] == "ListObjects")
                        {
                            lObjects.Add((string)lObject["Name"], lObjectType + "|" + lObject["Category"] + "|" + Placeholder());
                        }
                        else if (lObjectType == "Dashboard")
                        {
                            lObjects.Add((string)lObject["Name"], lObjectType + "|" + lObject["Category"] + "|" + Placeholder() + "|" + lObject["Chart"]);
                        }
                    }
                    return new JArray(lObjects).ToString(Formatting.None);
                case "GetData":
                    return Rows(Object(lParts[1], lParts[2]), lParts[3]).ToString(Formatting.None);
                default:
                    throw new Exception("Unknown call " + lParts[0]);
            }
        }

        private JObject Project(string aProjectName)
        {
            JObject lProject = _data["Projects"].Children<JObject>().FirstOrDefault(p => (string)p["Name"] == aProjectName);
            if (lProject == null)
            {
                throw new Exception("Unknown project " + aProjectName);
            }
            return lProject;
        }

        private JObject Object(string aProjectName, string aObjectName)
        {
            JObject lObject = Project(aProjectName)["Objects"].Children<JObject>().FirstOrDefault(o => (string)o["Name"] == aObjectName);
            if (lObject == null)
            {
                throw new Exception("Unknown object " + aObjectName);
            }
            return lObject;
        }

        // The object's rows that match "Name=Value,Name=Value"; an empty params string matches every row.
        private static JArray Rows(JObject aObject, string aParams)
        {
            JArray lResult = new JArray();
            foreach (JObject lRow in aObject["Rows"] ?? new JArray())
            {
                bool lMatch = true;
                foreach (string lParam in aParams.Split(','))
                {
                    string[] lPair = lParam.Split(new char[] { '=' }, 2);
                    if (lPair.Length == 2 && (string)lRow[lPair[0]] != lPair[1])
                    {
                        lMatch = false;
                    }
                }
                if (lMatch)
                {
                    lResult.Add(lRow);
                }
            }
            return lResult;
        }

        // A blank PNG, base64: the stand-in has no real images.
        public static string Placeholder()
        {
            using (Bitmap lBitmap = new Bitmap(16, 16))
            {
                return lBitmap.ToBase64String();
            }
        }
    }
}
