// Stand-in for the Lantadex server, which cannot be had here. It answers the calls that LantadexAPI
// makes, over HttpListener, from the users, projects and objects of lantadex.json held in memory.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelnoRex.Stubs
{
    public class LantadexServer
    {
        private HttpListener _listener = new HttpListener();
        private JObject _data;
        private OpenAiStandIn _openAi = new OpenAiStandIn();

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
                        string lEntry = lObject["Type"] + "|" + lObject["Category"] + "|" + Placeholder();
                        if (lParts[0] == "ListObjects")
                        {
                            lObjects.Add((string)lObject["Name"], lEntry);
                        }
                        else if ((string)lObject["Type"] == "Dashboard")
                        {
                            lObjects.Add((string)lObject["Name"], lEntry + "|" + lObject["Chart"]);
                        }
                    }
                    return new JArray(lObjects).ToString(Formatting.None);
                case "GetData":
                case "ExecuteAction":
                    return Rows(Object(lParts[1], lParts[2]), lParts[3]).ToString(Formatting.None);
                case "GetDashboardData":
                    return Rows(Object(lParts[1], lParts[2]), "").ToString(Formatting.None);
                case "GetParamWithData":
                    return new JArray(Object(lParts[1], lParts[2])["Params"] ?? new JObject()).ToString(Formatting.None);
                case "GetActions":
                    JArray lActions = new JArray();
                    foreach (JObject lAction in Object(lParts[1], lParts[2])["Actions"] ?? new JArray())
                    {
                        lActions.Add(new JObject(lAction.Property("Caption"), lAction.Property("ForeignTable"), lAction.Property("ForeignColumns"),
                            lAction.Property("LocalColumns"), new JProperty("Image", "BLOB:" + Placeholder())));
                    }
                    return lActions.ToString(Formatting.None);
                case "GetReport":
                    JArray lReportRows = Rows(Object(lParts[1], lParts[2]), lParts[4]);
                    switch (lParts[3])
                    {
                        case "1":
                            return Reply(Table(lReportRows).ToBase64String());
                        case "2":
                            return Reply(Placeholder());
                        case "3":
                            return Reply(Convert.ToBase64String(Pdf(Lines(lReportRows).Select(l => string.Join("  ", l)))));
                        default:
                            throw new Exception("Unknown report type " + lParts[3]);
                    }
                case "UpdateObject":
                case "UpdateObjectEx":
                    return Update(aRequest, lParts[1], lParts[2]);
                case "GetObjectDef":
                    JObject lDefined = Object(lParts[1], lParts[2]);
                    JObject lFirstRow = (JObject)lDefined["Rows"]?.FirstOrDefault();
                    return new JObject(lDefined.Property("Name"), lDefined.Property("Type"),
                        new JProperty("Columns", new JArray(lFirstRow == null ? new string[0] : lFirstRow.Properties().Select(p => p.Name)))).ToString(Formatting.None);
                case "GetFunctionParams":
                    return JsonConvert.SerializeObject(((JObject)Object(lParts[1], lParts[2])["Params"]).Properties().Select(p => p.Name));
                case "ExecuteFunction":
                    return Run(lParts[1], (string)Object(lParts[1], lParts[2])["Result"], Values(lParts[3]), lParts[3]);
                case "GetCustomButtonParams":
                    return JsonConvert.SerializeObject(((JObject)Button(lParts[1], lParts[2], lParts[3])["Params"]).Properties().Select(p => p.Name));
                case "ExecuteCustomButton":
                    // the current object's base64 may hold '/': the button and the params are read from the end
                    int lCount = lParts.Length;
                    JObject lCurrent = JObject.Parse(string.Join("/", lParts, 3, lCount - 5).FromBase64StringToString());
                    Dictionary<string, string> lValues = lCurrent.Properties().ToDictionary(p => p.Name, p => p.Value.ToString());
                    foreach (KeyValuePair<string, string> lParam in Values(lParts[lCount - 1]))
                    {
                        lValues[lParam.Key] = lParam.Value;
                    }
                    return Run(lParts[1], (string)Button(lParts[1], lParts[2], lParts[lCount - 2])["Result"], lValues, lParts[lCount - 1]);
                case "GetAiReport":
                case "GetAiReportAsHtml":
                case "GetAiReportAsXls":
                    string lRequest = string.Join("/", lParts.Skip(lParts[0] == "GetAiReport" ? 4 : 3));
                    string lChosen = _openAi.Choose(Project(lParts[1])["Objects"].Select(o => (string)o["Name"]), lRequest);
                    if (lChosen == null)
                    {
                        throw new Exception("The prompt names no object of " + lParts[1]);
                    }
                    JArray lChosenRows = Rows(Object(lParts[1], lChosen), "");
                    string lLayout = lParts[0] == "GetAiReportAsXls" ? string.Join("\n", Lines(lChosenRows).Select(l => string.Join("\t", l))) : Table(lChosenRows);
                    return Reply(lLayout.ToBase64String());
                case "CallOpenAi":
                    // the prompt may hold '/': the key and the engine are read from the end
                    string lEngine = lParts[lParts.Length - 1];
                    string lPrompt = string.Join("/", lParts, 1, lParts.Length - 3);
                    string lAnswer = lPrompt == "" ? "ERROR: The prompt is empty" : lEngine == "dalle" ? _openAi.Image() : _openAi.Complete(lPrompt, lEngine);
                    return Reply(lAnswer.ToBase64String());
                case "GetAudioScript":
                    byte[] lAudio = FormField(aRequest, "file");
                    return Reply((lAudio.Length == 0 ? "ERROR: The upload is empty" : _openAi.Transcribe(lAudio)).ToBase64String());
                case "GetImageAsJson":
                case "GetPdfAsJson":
                case "GetDocumentAsJson":
                    // the template's base64 may hold '/': it lies between the project (and object) and the key
                    int lTemplateStart = lParts[0] == "GetDocumentAsJson" ? 3 : 2;
                    // the project (and object) scanned for: an unknown one is refused
                    JObject lScope = lTemplateStart == 3 ? Object(lParts[1], lParts[2]) : Project(lParts[1]);
                    JObject lTemplate = JObject.Parse(string.Join("/", lParts, lTemplateStart, lParts.Length - 1 - lTemplateStart).FromBase64StringToString());
                    byte[] lDocument = FormField(aRequest, "file");
                    if (lDocument.Length == 0)
                    {
                        return Reply("ERROR: The upload is empty");
                    }
                    return Reply(_openAi.Scan(lTemplate, Encoding.UTF8.GetString(lDocument)).ToString(Formatting.None).ToBase64String());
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

        private JObject Button(string aProjectName, string aObjectName, string aButtonName)
        {
            JObject lButton = (Object(aProjectName, aObjectName)["Actions"] ?? new JArray()).Children<JObject>()
                .FirstOrDefault(a => (string)a["ForeignTable"] == "CB" && (string)a["Caption"] == aButtonName);
            if (lButton == null)
            {
                throw new Exception("Unknown custom button " + aButtonName);
            }
            return lButton;
        }

        // "Name=Value,Name=Value" as LantadexAPI builds it: it may be empty and may end in a comma.
        private static Dictionary<string, string> Values(string aParams)
        {
            Dictionary<string, string> lResult = new Dictionary<string, string>();
            foreach (string lParam in aParams.Split(','))
            {
                string[] lPair = lParam.Split(new char[] { '=' }, 2);
                if (lPair.Length == 2)
                {
                    lResult[lPair[0]] = lPair[1];
                }
            }
            return lResult;
        }

        // The object's rows whose named columns equal the params' values.
        private static JArray Rows(JObject aObject, string aParams)
        {
            Dictionary<string, string> lValues = Values(aParams);
            return new JArray((aObject["Rows"] ?? new JArray()).Where(r => lValues.All(v => (string)r[v.Key] == v.Value)));
        }

        // A function's or a custom button's result: its template filled from the values; DATA:<object> gives that object's matching rows.
        private string Run(string aProjectName, string aTemplate, Dictionary<string, string> aValues, string aParams)
        {
            string lResult = aValues.Aggregate(aTemplate, (t, v) => t.Replace("{" + v.Key + "}", v.Value));
            if (lResult.StartsWith("DATA:"))
            {
                lResult = "DATA:" + Rows(Object(aProjectName, lResult.Substring(5)), aParams).ToString(Formatting.None).ToBase64String();
            }
            return Reply(lResult);
        }

        // Replaces each posted row in the object's rows by its first column's value, or adds it.
        private string Update(HttpListenerRequest aRequest, string aProjectName, string aObjectName)
        {
            try
            {
                JObject lObject = Object(aProjectName, aObjectName);
                JArray lRows = (JArray)(lObject["Rows"] ?? (lObject["Rows"] = new JArray()));
                foreach (JObject lRow in JArray.Parse(Encoding.ASCII.GetString(FormField(aRequest, "prompt")).FromBase64StringToString()))
                {
                    string lKey = lRow.Properties().First().Name;
                    JToken lOld = lRows.FirstOrDefault(r => (string)r[lKey] == (string)lRow[lKey]);
                    if (lOld == null)
                    {
                        lRows.Add(lRow);
                    }
                    else
                    {
                        lOld.Replace(lRow);
                    }
                }
                return Reply("SUCCESS");
            }
            catch (Exception lEx)
            {
                return Reply(lEx.Message);
            }
        }

        // The bytes of a multipart form field; HttpClient ends its lines with the platform's newline.
        private static byte[] FormField(HttpListenerRequest aRequest, string aName)
        {
            Encoding lLatin1 = Encoding.GetEncoding(28591);
            string lBody = new StreamReader(aRequest.InputStream, lLatin1).ReadToEnd();
            string lBoundary = "--" + aRequest.ContentType.Substring(aRequest.ContentType.IndexOf("boundary=") + 9);
            int lStart = lBody.IndexOf("name=\"" + aName + "\"");
            if (lStart < 0)
            {
                throw new Exception("No form field " + aName);
            }
            Match lBlankLine = Regex.Match(lBody.Substring(lStart), "\r?\n\r?\n");
            lStart += lBlankLine.Index + lBlankLine.Length;
            string lField = lBody.Substring(lStart, lBody.IndexOf(lBoundary, lStart) - lStart);
            return lLatin1.GetBytes(Regex.Replace(lField, "\r?\n\\z", ""));
        }

        // The rows as lines of cells, the column names first.
        private static List<List<string>> Lines(JArray aRows)
        {
            List<List<string>> lLines = aRows.Select(r => ((JObject)r).Properties().Select(p => p.Value.ToString()).ToList()).ToList();
            if (aRows.Count > 0)
            {
                lLines.Insert(0, ((JObject)aRows[0]).Properties().Select(p => p.Name).ToList());
            }
            return lLines;
        }

        private static string Table(JArray aRows)
        {
            return "<table>" + string.Concat(Lines(aRows).Select(l => "<tr>" + string.Concat(l.Select(c => "<td>" + WebUtility.HtmlEncode(c) + "</td>")) + "</tr>")) + "</table>";
        }

        // A one-page PDF whose text is the given lines.
        private static byte[] Pdf(IEnumerable<string> aLines)
        {
            string lText = "BT /F1 10 Tf 14 TL 40 800 Td" + string.Concat(aLines.Select(l => " (" + l.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") '")) + " ET";
            string[] lObjects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 5 0 R >> >> /Contents 4 0 R >>",
                "<< /Length " + lText.Length + " >>\nstream\n" + lText + "\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
            };
            StringBuilder lPdf = new StringBuilder("%PDF-1.4\n");
            List<int> lOffsets = new List<int>();
            for (int i = 0; i < lObjects.Length; i++)
            {
                lOffsets.Add(lPdf.Length);
                lPdf.Append((i + 1) + " 0 obj\n" + lObjects[i] + "\nendobj\n");
            }
            int lXref = lPdf.Length;
            lPdf.Append("xref\n0 " + (lObjects.Length + 1) + "\n0000000000 65535 f \n");
            foreach (int lOffset in lOffsets)
            {
                lPdf.Append(lOffset.ToString("D10") + " 00000 n \n");
            }
            lPdf.Append("trailer\n<< /Size " + (lObjects.Length + 1) + " /Root 1 0 R >>\nstartxref\n" + lXref + "\n%%EOF\n");
            return Encoding.ASCII.GetBytes(lPdf.ToString());
        }

        // A JSON array of one string, as most of the calls answer.
        private static string Reply(string aValue)
        {
            return JsonConvert.SerializeObject(new[] { aValue });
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
