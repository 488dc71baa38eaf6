/*
 * Talks to a remote HTTP service whose base URL, username, password, optional key and timeout are
 * fixed by the constructor. Each request opens its own HttpClient with the stored username and
 * password, builds a path-style URL (nearly all ending in "//"), and reads the whole reply before
 * parsing it. Listing calls turn JSON arrays of pipe-separated strings or object properties into
 * model objects. The data calls fill a DataTable whose string columns are retyped by "BLOB:",
 * "DT:", "REF:" and True/False values, and the generic variants copy that table into objects by
 * property name. Binary and text payloads travel as base64, the AI calls first check a permission
 * flag from GetUserInfo, and most parse failures are rethrown with the raw response body as the
 * message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft;
using Newtonsoft.Json;
using System.Net;
using System.IO;
using System.Drawing;
using System.Data;
using Newtonsoft.Json.Linq;
using System.Reflection;


namespace TelnoRex
{
    /// <summary>
    /// Keeps no connection or cache between calls; only the five fields set by the constructor
    /// persist, and each method builds and disposes its own client.
    /// </summary>
    public class LantadexAPI
    {
        /// <summary>
        /// Username and password are handed to every HttpClient this class creates; nothing in the
        /// class changes them after construction.
        /// </summary>
        private string _Username;
        private string _Password;
        /// <summary>
        /// Used as a URL path segment only by the three GetAiReport methods; the transcription,
        /// scanner and CallOpenAi methods take their own key argument and ignore this field.
        /// </summary>
        private string _OpenAiKey;
        /// <summary>
        /// Prefix for every request URL; each method appends a path that starts with '/', so the
        /// base is expected without a trailing slash.
        /// </summary>
        private string _BaseURL;
        /// <summary>
        /// Passed unchanged to every GetAsync call; the UpdateObj and Upload calls receive no
        /// timeout argument.
        /// </summary>
        private int _Timeout;

        /// <summary>
        /// Fetches the account record that the AI methods consult before each of their requests.
        /// The reply must be a JSON array: when it holds exactly one element, that element is
        /// deserialized into LantadexUserInfo; with zero or several elements the freshly
        /// constructed instance is returned, so every flag keeps whatever default LantadexUserInfo
        /// gives it. A body that is not a JSON array makes the deserializer throw, and the catch
        /// turns that into an Exception carrying the body text.
        /// </summary>
        public LantadexUserInfo GetUserInfo()
        {
            LantadexUserInfo lResult = new LantadexUserInfo();

            using (HttpClient client = new HttpClient(_Username, _Password))
            {
                string lURL = _BaseURL + "/GetUserInfo";

                // GetAsync here returns the HttpWebResponse itself rather than a task, so the body
                // can be read straight away; the same call shape is used by every read method
                // below.
                HttpWebResponse response = client.GetAsync(lURL, _Timeout);

                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string lJsonResult = reader.ReadToEnd();
                        try
                        {
                            JArray lJsonArray = JsonConvert.DeserializeObject<JArray>(lJsonResult);
                            if (lJsonArray.Count() == 1)
                            {
                                // The single element is turned back into JSON text with ToString()
                                // and deserialized into the typed class; by Json.NET's default,
                                // properties without a matching member are ignored.
                                lResult = JsonConvert.DeserializeObject<LantadexUserInfo>(lJsonArray[0].ToString());
                            }
                        }
                        catch (Exception lEx)
                        {
                            // The caught exception is dropped and the response text becomes the
                            // new message, so whatever error text the server returned reaches the
                            // caller unchanged; almost every parsing method below follows this
                            // pattern.
                            throw new Exception(lJsonResult);
                        }
                    }
                }
            }

            return lResult;
        }

        /// <summary>
        /// Decodes base64 into a new MemoryStream positioned at 0 whose length equals the decoded
        /// byte count. Any decoding failure, including a null or malformed string, is swallowed and
        /// the method returns null instead of throwing.
        /// </summary>
        private MemoryStream StreamFromBase64(string base64String)
        {
            MemoryStream lMemoryStreamResult = null;

            try
            {
                byte[] lBytes = Convert.FromBase64String(base64String);
                lMemoryStreamResult = new MemoryStream(lBytes);
            }
            catch (Exception)
            {

            }

            return lMemoryStreamResult;
        }
        /// <summary>
        /// Unlike the two helpers beside it, this one lets a FormatException from malformed base64
        /// escape, and GetReport's catch turns that into an Exception with the body text. The bytes
        /// are read as UTF-8, e.g. "aGk=" becomes "hi".
        /// </summary>
        private string StringFromBase64(string base64String)
        {
            byte[] bytes = Convert.FromBase64String(base64String);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Returns null when the string is not valid base64 or when the decoded bytes are not an
        /// image that Bitmap can load, so callers receive a null Image instead of an error.
        /// </summary>
        private Bitmap BitmapFromBase64(string base64String)
        {
            Bitmap lBitmapResult = null;

            try
            {
                byte[] lBytes = Convert.FromBase64String(base64String);
                // the bitmap reads its stream for as long as it lives, so the stream stays open
                lBitmapResult = new Bitmap(new MemoryStream(lBytes));
            }
            catch (Exception)
            {

            }

            return lBitmapResult;   
        }
        private Bitmap ResizeImage(Bitmap mg)
        {
            return mg;
        }

        /// <summary>
        /// Only stores its arguments; no request is made here, so a wrong URL or wrong credentials
        /// show up on the first call. With the default empty aOpenAiKey, the GetAiReport URLs carry
        /// an empty segment, e.g. "/GetAiReportAsHtml/P//&lt;prompt&gt;//".
        /// </summary>
        public LantadexAPI(string aURL, string aUsername, string aPassword, string aOpenAiKey = "", int aTimeout = 60000)
        {
            _BaseURL = aURL;
            _Username = aUsername;
            _Password = aPassword;
            _OpenAiKey = aOpenAiKey;
            _Timeout = aTimeout;
        }

        /// <summary>
        /// Each element of the reply is a string "name|base64image": the part before the first '|'
        /// becomes Name and the second part becomes Image. A string without '|' makes index 1 out
        /// of range, and the catch reports it with the body. An undecodable image only leaves Image
        /// null. Projects keep the order of the reply.
        /// </summary>
        public List<LantadexProject> ListProjects()
        {
            List<LantadexProject> lResult = new List<LantadexProject>();

            using (HttpClient client = new HttpClient(_Username, _Password))
            {
                string lURL = _BaseURL + "/ListProjects//";

                HttpWebResponse response = client.GetAsync(lURL, _Timeout);

                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string lJsonResult = reader.ReadToEnd();
                        try
                        {
                            // A JSON array of strings deserializes directly; if the array holds
                            // objects instead, the deserializer throws and the body becomes the
                            // message.
                            string[] lJsonArray = JsonConvert.DeserializeObject<string[]>(lJsonResult);
                            foreach (string lProject in lJsonArray)
                            {
                                LantadexProject o = new LantadexProject();
                                o.Name = lProject.Split('|')[0];
                                // Split runs again for each part; with "Sales|<base64>", Name is
                                // "Sales" and the second part is decoded by BitmapFromBase64.
                                o.Image = BitmapFromBase64(lProject.Split('|')[1]);

                                lResult.Add(o);
                            }
                        }
                        catch (Exception lEx)
                        {
                            throw new Exception(lJsonResult);
                        }
                    }
                }
            }

            return lResult;
        }

        /// <summary>
        /// Reads a JSON array of objects in which each property stands for one object of the
        /// project. The property name gives Name, and its string value "Type|Category|base64image"
        /// gives the rest. Properties whose value is null or empty are skipped. A value with fewer
        /// than three parts throws through the catch with the body as message, and an unrecognised
        /// type text leaves ObjectType at its default.
        /// </summary>
        public List<LantadexObject> ListObjects(string aProjectName)
        {
            List<LantadexObject> lResult = new List<LantadexObject>();

            using (HttpClient client = new HttpClient(_Username, _Password))
            {
                // The project name is inserted as it is, without escaping, so it must form a
                // single valid path segment.
                string lURL = _BaseURL + "/ListObjects/" + aProjectName + "//";

                HttpWebResponse response = client.GetAsync(lURL, _Timeout);
                string lObject = "";

                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string lJsonResult = reader.ReadToEnd();
                        try
                        {
                            JArray lJsonArray = JsonConvert.DeserializeObject<JArray>(lJsonResult);
                            foreach (JToken jt in lJsonArray)
                            {
                                // Treating the object as IEnumerable<JToken> walks its properties
                                // in document order; each lJToken is a JProperty whose First is
                                // the property's value.
                                IEnumerable<JToken> lJTokensLevel2 = jt;
                                for (int i = 0; i < lJTokensLevel2.Count(); i++)
                                {
                                    JToken lJToken = lJTokensLevel2.ElementAt(i);

                                    LantadexObject o = new LantadexObject();
                                    // Path is relative to the parsed array, so a property of the
                                    // first element reads "[0].Orders", or "[0]['Order Lines']"
                                    // when the name needs bracket notation; both become the bare
                                    // name. Only the "[0]" prefix is removed, so properties of
                                    // later elements keep their "[n]" prefix in Name.
                                    o.Name = lJToken.Path.Replace("[0].", "").Replace("[0]['", "").Replace("']", "");

                                    // Value<string>() turns a number or boolean value into its
                                    // text, so such values reach the '|' split as strings.
                                    lObject = lJToken.First != null ? lJToken.First.Value<string>() : "";
                                    if (!string.IsNullOrEmpty(lObject))
                                    {
                                        switch (lObject.Split('|')[0])
                                        {
                                            case "DataEntry":
                                                o.ObjectType = LantadexObjectType.DataEntry;
                                                break;
                                            case "Report":
                                                o.ObjectType = LantadexObjectType.Report;
                                                break;
                                            case "Function":
                                                o.ObjectType = LantadexObjectType.Function;
                                                break;
                                            case "Dashboard":
                                                o.ObjectType = LantadexObjectType.Dashboard;
                                                break;
                                            default:
                                                break;
                                        }
                                        // Example: "Report|Sales|<base64>" sets ObjectType to
                                        // Report, Category to "Sales" and Image to the decoded
                                        // bitmap, or to null when decoding fails.
                                        o.Category = lObject.Split('|')[1];
                                        o.Image = BitmapFromBase64(lObject.Split('|')[2]);

                                        lResult.Add(o);
                                    }
                                }
                            }
                        }
                        catch (Exception lEx)
                        {
                            throw new Exception(lJsonResult);
                        }
                    }
                }
            }

            return lResult;
        }
        /// <summary>
        /// Parses the reply like ListObjects, but each value carries a fourth part naming the chart
        /// type: "Type|Category|base64image|Chart". An empty fourth part maps to None and an
        /// unknown one leaves ChartType at its default. A value with only three parts throws
        /// through the catch, although ListObjects accepts that form.
        /// </summary>
        public List<LantadexDashboardObject> ListDashboards(string aProjectName)
        {
            List<LantadexDashboardObject> lResult = new List<LantadexDashboardObject>();

            using (HttpClient client = new HttpClient(_Username, _Password))
            {
                string lURL = _BaseURL + "/ListDashboards/" + aProjectName + "//";

                HttpWebResponse response = client.GetAsync(lURL, _Timeout);
                string lObject = "";

                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string lJsonResult = reader.ReadToEnd();
                        try
                        {
                            JArray lJsonArray = JsonConvert.DeserializeObject<JArray>(lJsonResult);
                            foreach (JToken jt in lJsonArray)
                            {
                                IEnumerable<JToken> lJTokensLevel2 = jt;
                                for (int i = 0; i < lJTokensLevel2.Count(); i++)
                                {
                                    JToken lJToken = lJTokensLevel2.ElementAt(i);

                                    LantadexDashboardObject o = new LantadexDashboardObject();
                                    o.Name = lJToken.Path.Replace("[0].", "").Replace("[0]['", "").Replace("']", "");

                                    lObject = lJToken.First != null ? lJToken.First.Value<string>() : "";
                                    if (!string.IsNullOrEmpty(lObject))
                                    {
                                        switch (lObject.Split('|')[0])
                                        {
                                            case "DataEntry":
                                                o.ObjectType = LantadexObjectType.DataEntry;
                                                break;
                                            case "Report":
                                                o.ObjectType = LantadexObjectType.Report;
                                                break;
                                            case "Function":
                                                o.ObjectType = LantadexObjectType.Function;
                                                break;
                                            case "Dashboard":
                                                o.ObjectType = LantadexObjectType.Dashboard;
                                                break;
                                            default:
                                                break;
                                        }
                                        o.Category = lObject.Split('|')[1];
                                        o.Image = BitmapFromBase64(lObject.Split('|')[2]);
                                        // The empty case covers a value that ends in '|', e.g.
                                        // "Dashboard|Sales|<base64>|" splits into four parts, the
                                        // last one empty.
                                        switch (lObject.Split('|')[3])
                                        {
                                            case "":
                                                o.ChartType = LantadexChartType.None;
                                                break;
                                            case "Bar":
                                                o.ChartType = LantadexChartType.Bar;
                                                break;
                                            case "Pie":
                                                o.ChartType = LantadexChartType.Pie;
                                                break;
                                            case "Line":
                                                o.ChartType = LantadexChartType.Line;
                                                break;
                                            default:
                                                break;
                                        }

                                        lResult.Add(o);
                                    }
                                }
                            }
                        }
                        catch (Exception lEx)
                        {
                            throw new Exception(lJsonResult);
                        }
                    }
                }
            }

            return lResult;
        }
        /// <summary>
        /// Turns the reply, a JSON array of flat row objects, into a DataTable. Columns are created
        /// once from the first row's property names, all typed string, and each row's values are
        /// then added by position. So every row must list its properties in the same order, and no
        /// row may have more properties than the first. Value prefixes retype a column that is
        /// still string: "BLOB:" to byte[], "DT:" to DateTime, and "True"/"False" to Boolean.
        /// "REF:" keeps the column as string but records reference details in its Namespace and
        /// Caption.
        /// </summary>
        public DataTable GetData(string aProjectName, string aObjectName, string aParams)
        {
            DataTable lResult = new DataTable();

            using (HttpClient client = new HttpClient(_Username, _Password))
            {
                // aParams is inserted between slashes without escaping, so a '/' or '?' inside it
                // would change the path's structure.
                string lURL = _BaseURL + "/GetData/" + aProjectName + "/" + aObjectName + "/" + aParams + "//";
                object lValue = "";
                string lsValue = "";

                HttpWebResponse response = client.GetAsync(lURL, _Timeout);

                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string lJsonResult = reader.ReadToEnd();
                        JArray lJsonArray = null;

                        try
                        {
                            lJsonArray = JsonConvert.DeserializeObject<JArray>(lJsonResult);
                            // The first element supplies the column set. An empty array leaves
                            // First null, so Count() throws ArgumentNullException and the caller
                            // gets an Exception whose message is the body "[]".
                            IEnumerable<JToken> lJTokensLevel2 = lJsonArray.First;
                            for (int i = 0; i < lJTokensLevel2.Count(); i++)
                            {
                                JToken lJToken2 = lJTokensLevel2.ElementAt(i);
                                // Path "[0].Amount" becomes the column "Amount".
                                // Columns.Add(string) types every new column as string, which the
                                // retyping below tests with typeof(string).
                                lResult.Columns.Add(lJToken2.Path.Replace("[0].", ""));    
                            }

                            // One buffer serves every row: Clear() at the start of each pass and
                            // ToArray() at the end give Rows.Add its own array.
                            List<object> lValueArray = new List<object>();
                            foreach (JToken jt in lJsonArray)
                            {
                                lValueArray.Clear();
                                lJTokensLevel2 = jt;
                                for (int i = 0; i < lJTokensLevel2.Count(); i++)
                                {
                                    JToken lJToken = lJTokensLevel2.ElementAt(i);

                                    // A JSON null becomes DBNull.Value so the cell stays empty.
                                    // Any other value is taken as its CLR object (string, long,
                                    // double, bool and so on) and then classified by its
                                    // ToString() text, e.g. a JSON true gives "True".
                                    lValue = lJToken.First != null ? (lJToken.First.Type == JTokenType.Null ? DBNull.Value : lJToken.First.Value<object>()) : "";
                                    if (lValue != null)
                                    {
                                        lsValue = lValue.ToString();

                                        // BLOB values have the form "BLOB:<base64>"; base64 text
                                        // contains no ':', so the second part of the split is the
                                        // whole payload.
                                        if (lsValue.StartsWith("BLOB:"))
                                        {
                                            lValue = lsValue.Split(':')[1].Trim();
                                            lValue = ExtensionMethods.FromBase64ToBytes(lValue.ToString());

                                            // A DataColumn's DataType can only change while the
                                            // column holds no data. For the first row this runs
                                            // before the row is added, and later rows find the
                                            // type already changed, so the test skips them.
                                            if (lResult.Columns[i].DataType == typeof(string))
                                                lResult.Columns[i].DataType = typeof(byte[]);
                                        }
                                        else if (lsValue.StartsWith("DT:"))
                                        {
                                            DateTime lDT;
                                            // Text that does not parse leaves lDT at
                                            // DateTime.MinValue instead of failing; parsing
                                            // follows the current culture.
                                            DateTime.TryParse(lsValue.Substring("DT:".Length).Trim(), out lDT);
                                            lValue = lDT; 
                                            
                                            if (lResult.Columns[i].DataType == typeof(string))
                                                lResult.Columns[i].DataType = typeof(DateTime);
                                        }
                                        else if (lsValue.StartsWith("REF:"))
                                        {
                                            // Example: "REF:Sales:Customers:Name:42" splits into
                                            // five parts. The cell gets the last part, "42"; the
                                            // column's Namespace becomes "Sales.Customers" and its
                                            // Caption "Sales.Name". With fewer than four parts,
                                            // indexing throws and the outer catch reports the
                                            // body.
                                            string[] lSplit = lsValue.Split(':');
                                            lValue = lSplit[lSplit.Length-1].Trim(); 
                                            
                                            // A column's Namespace starts empty here, so only the
                                            // first REF value seen in a column sets these two
                                            // properties; later rows leave them as they are.
                                            if (lResult.Columns[i].Namespace.Trim() == string.Empty)
                                            {
                                                lResult.Columns[i].Namespace = lSplit[1] + "." + lSplit[2];
                                                lResult.Columns[i].Caption = lSplit[1] + "." + lSplit[3];
                                            }
                                        }
                                        else if ((lsValue == "True" || lsValue == "False") && lResult.Columns[i].DataType == typeof(string))
                                        {
                                            // The cell value itself stays the string "True" or
                                            // "False", and Rows.Add converts it to bool once the
                                            // column is Boolean.
                                            lResult.Columns[i].DataType = typeof(Boolean);
                                        }

                                        // Values are positional: the i-th property of a row fills
                                        // column i, whatever its name.
                                        lValueArray.Add(lValue);
                                    }
                                }
                                // Rows.Add throws when a row has more values than the table has
                                // columns, which also ends in an Exception carrying the body; a
                                // shorter row leaves its remaining cells at their default.
                                lResult.Rows.Add(lValueArray.ToArray());
                            }
                        }
                        catch (Exception lEx)
                        {
                            // Any failure in the parsing or typing above reaches the caller as the
                            // whole response body, with no inner exception attached.
                            throw new Exception(lJsonResult);
                        }
                    }
                }
            }

            return lResult;
        }
        /// <summary>
        /// Runs GetData and copies each table row into a new TObject, matching public properties to
        /// columns by exact, case-sensitive name. TObject needs a public parameterless constructor
        /// for Activator.CreateInstance. Columns with no matching property and DBNull cells are
        /// skipped, so those properties keep the values the constructor gave them. Rows keep table
        /// order.
        /// </summary>
        public List<TObject> GetDataAsObject<TObject>(string aProjectName, string aObjectName, string aParams)
        {
            using (DataTable lTable = GetData(aProjectName, aObjectName, aParams))
            {
                List<TObject> lResult = new List<TObject>();

                List<PropertyInfo> lPropertyInfoList = new List<PropertyInfo>(typeof(TObject).GetProperties());
                // A type with no public properties yields an empty list, though the request has
                // already been made at this point.
                if (lPropertyInfoList.Count == 0)
                    return lResult;   // nothing to add

                DataTableReader lDR = lTable.CreateDataReader();

                object lValue = null;

                List<int> lPropertyIndexes = new List<int>();
                List<int> lColumnIndexes = new List<int>();
                int lDataIndex;

                // Builds two parallel lists so that entry k pairs property index
                // lPropertyIndexes[k] with column index lColumnIndexes[k]. For example, properties
                // (Id, Name) against columns (Name, Total, Id) give property indexes 0, 1 and
                // column indexes 2, 0.
                for (int f1 = 0; f1 < lPropertyInfoList.Count; f1++)
                {
                    for (int f2 = 0; f2 < lDR.FieldCount; f2++)
                    {
                        if (lPropertyInfoList[f1].Name == lDR.GetName(f2))
                        {
                            lPropertyIndexes.Add(f1);
                            lColumnIndexes.Add(f2);
                        }
                    }
                }

                lDataIndex = -1;
                while (lDR.Read())
                {
                    TObject lData = Activator.CreateInstance<TObject>();

                    for (int i = 0; i < lDR.FieldCount; i++)
                    {
                        lValue = lDR.GetValue(i);
                        // IndexOf maps the current column back to its pair; -1 means no property
                        // has this column's name.
                        lDataIndex = lColumnIndexes.IndexOf(i);

                        if (lValue.GetType() == typeof(System.DBNull) || lDataIndex < 0)
                        {

                        }
                        else
                        {
                            if (lValue.GetType() == typeof(System.Guid))
                            {
                                lValue = lValue.ToString();
                            }
                            // The conversion follows the property type, not the column type:
                            // Convert.ToDateTime for DateTime, Convert.ToDecimal for decimal, and
                            // int.Parse of the text for int, e.g. the string cell "12" becomes 12.
                            // These conversions sit outside the try below, so text they reject
                            // throws out of the method. Other property types receive the cell
                            // value unchanged.
                            if (lPropertyInfoList[lPropertyIndexes[lDataIndex]].PropertyType == typeof(System.DateTime))
                            {
                                lValue = System.Convert.ToDateTime(lValue);
                            }
                            else if (lPropertyInfoList[lPropertyIndexes[lDataIndex]].PropertyType == typeof(System.Decimal))
                            {
                                lValue = System.Convert.ToDecimal(lValue);
                            }
                            else if (lPropertyInfoList[lPropertyIndexes[lDataIndex]].PropertyType == typeof(System.Int32))
                            {
                                lValue = int.Parse(lValue.ToString());
                            }
                            // SetValue rejects a value whose type does not match the property,
                            // e.g. a bool cell for a string property. The retry stores the value's
                            // text, "True", and if that is rejected as well, the exception leaves
                            // the method.
                            try
                            {
                                lPropertyInfoList[lPropertyIndexes[lDataIndex]].SetValue(lData, lValue, null);
                            }
                            catch
                            {
                                lPropertyInfoList[lPropertyIndexes[lDataIndex]].SetValue(lData, lValue.ToString(), null);
                            }
                        }
                    }

                    lResult.Add(lData);
                }

                return lResult;
            }
        }
        
        /// <summary>
        /// Same request-and-parse sequence as GetData, aimed at the GetDashboardData endpoint and
        /// without a parameter segment. The resulting table follows the same column, prefix and row
        /// rules, including failure on an empty reply array.
        /// </summary>
        public DataTable GetDashboardData(string aProjectName, string aObjectName)
        {
            DataTable lResult = new DataTable();

            using (HttpClient client = new HttpClient(_Username, _Password))
            {
                string lURL = _BaseURL + "/GetDashboardData/" + aProjectName + "/" + aObjectName + "//";
                object lValue = "";
                string lsValue = "";

                HttpWebResponse response = client.GetAsync(lURL, _Timeout);

                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string lJsonResult = reader.ReadToEnd();
                        JArray lJsonArray = null;

                        try
                        {
                            lJsonArray = JsonConvert.DeserializeObject<JArray>(lJsonResult);
                            IEnumerable<JToken> lJTokensLevel2 = lJsonArray.First;
                            for (int i = 0; i < lJTokensLevel2.Count(); i++)
                            {
                                JToken lJToken2 = lJTokensLevel2.ElementAt(i);
                                lResult.Columns.Add(lJToken2.Path.Replace("[0].", ""));
                            }

                            List<object> lValueArray = new List<object>();
                            foreach (JToken jt in lJsonArray)
                            {
                                lValueArray.Clear();
                                lJTokensLevel2 = jt;
                                for (int i = 0; i < lJTokensLevel2.Count(); i++)
                                {
                                    JToken lJToken = lJTokensLevel2.ElementAt(i);

                                    lValue = lJToken.First != null ? (lJToken.First.Type == JTokenType.Null ? DBNull.Value : lJToken.First.Value<object>()) : "";
                                    if (lValue != null)
                                    {
                                        lsValue = lValue.ToString();

                                        if (lsValue.StartsWith("BLOB:"))
                                        {
                                            lValue = lsValue.Split(':')[1].Trim();
                                            lValue = ExtensionMethods.FromBase64ToBytes(lValue.ToString());

                                            if (lResult.Columns[i].DataType == typeof(string))
                                                lResult.Columns[i].DataType = typeof(byte[]);
                                        }
                                        else if (lsValue.StartsWith("DT:"))
                                        {
                                            DateTime lDT;
                                            DateTime.TryParse(lsValue.Substring("DT:".Length).Trim(), out lDT);
                                            lValue = lDT;

                                            if (lResult.Columns[i].DataType == typeof(string))
                                                lResult.Columns[i].DataType = typeof(DateTime);
                                        }
                                        else if (lsValue.StartsWith("REF:"))
                                        {
                                            string[] lSplit = lsValue.Split(':');
                                            lValue = lSplit[lSplit.Length - 1].Trim();

                                            if (lResult.Columns[i].Namespace.Trim() == string.Empty)
                                            {
                                                lResult.Columns[i].Namespace = lSplit[1] + "." + lSplit[2];
                                                lResult.Columns[i].Caption = lSplit[1] + "." + lSplit[3];
                                            }
                                        }
                                        else if ((lsValue == "True" || lsValue == "False") && lResult.Columns[i].DataType == typeof(string))
                                        {
                                            lResult.Columns[i].DataType = typeof(Boolean);
                                        }

                                        lValueArray.Add(lValue);
                                    }
                                }
                                lResult.Rows.Add(lValueArray.ToArray());
                            }
                        }
                        catch (Exception lEx)
                        {
                            throw new Exception(lJsonResult);
                        }
                    }
                }
            }

            return lResult;
        }
        /// <summary>
        /// Returns one LantadexParam per property of each reply element, in reply order. A
        /// parameter whose value is empty is kept with an empty Values dictionary. A non-empty
        /// value is a comma-separated list of "text|caption" entries, stored as caption-to-text
        /// pairs after trimming, e.g. "1|Open, 2|Closed" gives {"Open": "1", "Closed": "2"}.
        /// </summary>
        public List<LantadexParam> GetParamsWithData(string aProjectName, string aObjectName)
        {
            List<LantadexParam> lResult = new List<LantadexParam>();

            using (HttpClient client = new HttpClient(_Username, _Password))
            {
                // The endpoint is GetParamWithData, and GetParams below queries the same one.
                string lURL = _BaseURL + "/GetParamWithData/" + aProjectName + "/" + aObjectName + "//";
                string lObject = "";

                HttpWebResponse response = client.GetAsync(lURL, _Timeout);

                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string lJsonResult = reader.ReadToEnd();
                        try
                        {
                            JArray lJsonArray = JsonConvert.DeserializeObject<JArray>(lJsonResult);
                            foreach (JToken jt in lJsonArray)
                            {
                                IEnumerable<JToken> lJTokensLevel2 = jt;
                                for (int i = 0; i < lJTokensLevel2.Count(); i++)
                                {
                                    JToken lJToken = lJTokensLevel2.ElementAt(i);

                                    LantadexParam p = new LantadexParam();
                                    // Only the "[0]." prefix is removed here, so a name that needs
                                    // bracket notation keeps its "[0]['...']" form in Name.
                                    p.Name = lJToken.Path.Replace("[0].", "");
                                    p.Values = new Dictionary<string, string>();

                                    lObject = lJToken.First != null ? lJToken.First.Value<string>() : "";
                                    if (!string.IsNullOrEmpty(lObject))
                                    {
                                        string[] lObject2Array = lObject.Split(',');
                                        foreach (string s in lObject2Array)
                                        {
                                            string[] lDataArray = s.Split('|');
                                            // Entries without '|' are skipped, and anything after
                                            // a second '|' is ignored. A caption repeated within
                                            // one value makes Dictionary.Add throw, which the
                                            // outer catch reports with the body.
                                            if (lDataArray.Length > 1)
                                            {
                                                string lCaption = lDataArray[1].Trim();
                                                string lText = lDataArray[0].Trim();
                                                p.Values.Add(lCaption, lText);
                                            }
                                        }
                                    }

                                    lResult.Add(p);
                                }
                            }
                        }
                        catch (Exception lEx)
                        {
                            throw new Exception(lJsonResult);
                        }
                    }
                }
            }

            return lResult;
        }
        /// <summary>
        /// Queries the same endpoint as GetParamsWithData but keeps only the parameter names, one
        /// per property of each element, in reply order; the values are never read.
        /// </summary>
        public List<string> GetParams(string aProjectName, string aObjectName)
        {
            List<string> lResult = new List<string>();

            using (HttpClient client = new HttpClient(_Username, _Password))
            {
                string lURL = _BaseURL + "/GetParamWithData/" + aProjectName + "/" + aObjectName + "//";

                HttpWebResponse response = client.GetAsync(lURL, _Timeout);

                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string lJsonResult = reader.ReadToEnd();
                        try
                        {
                            JArray lJsonArray = JsonConvert.DeserializeObject<JArray>(lJsonResult);
                            foreach (JToken jt in lJsonArray)
                            {
                                IEnumerable<JToken> lJTokensLevel2 = jt;
                                for (int i = 0; i < lJTokensLevel2.Count(); i++)
                                {
                                    JToken lJToken = lJTokensLevel2.ElementAt(i);

                                    string lValue = lJToken.Path.Replace("[0].", "");

                                    lResult.Add(lValue);
                                }
                            }
                        }
                        catch (Exception lEx)
                        {
                            throw new Exception(lJsonResult);
                        }
                    }
                }
            }

            return lResult;
        }

        /// <summary>
        /// Each element of the reply array describes one action through the properties Caption,
        /// ForeignTable, ForeignColumns, LocalColumns and Image, in any order; properties with
        /// other names are ignored. An action is added even when some of these are absent, and the
        /// missing members keep the values a new LantadexAction has.
        /// </summary>
        public List<LantadexAction> GetActions(string aProjectName, string aObjectName)
        {
            List<LantadexAction> lResult = new List<LantadexAction>();

            using (HttpClient client = new HttpClient(_Username, _Password))
            {
                string lURL = _BaseURL + "/GetActions/" + aProjectName + "/" + aObjectName + "//";
                string lObject = "";
                string lPropertyName = "";

                HttpWebResponse response = client.GetAsync(lURL, _Timeout);

                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string lJsonResult = reader.ReadToEnd();
                        try
                        {
                            JArray lJsonArray = JsonConvert.DeserializeObject<JArray>(lJsonResult);
                            for (int idx = 0; idx < lJsonArray.Count; idx++)
                            {
                                IEnumerable<JToken> lJTokensLevel2 = lJsonArray[idx];

                                LantadexAction o = new LantadexAction();
                                for (int i = 0; i < lJTokensLevel2.Count(); i++)
                                {
                                    JToken lJToken2 = lJTokensLevel2.ElementAt(i);

                                    // The prefix removed is built from the current index, so
                                    // "[2].Caption" becomes "Caption" for the third element and
                                    // every element's names come out bare.
                                    lPropertyName = lJToken2.Path.Replace("[" + idx.ToString() + "].", "");
                                    lObject = lJToken2.First != null ? lJToken2.First.Value<string>() : "";

                                    switch (lPropertyName)
                                    {
                                        case "Caption":
                                            o.Caption = lObject;
                                            break;
                                        case "ForeignTable":
                                            // The text "CB" marks a custom button. Any other
                                            // value, including an empty one, makes a Child action
                                            // whose ForeignTable names the target that
                                            // GetChildData sends to ExecuteAction.
                                            if (lObject == "CB")
                                            {
                                                o.ActionType = LantadexActionType.CustomButton;
                                                o.ForeignTable = lObject;
                                            }
                                            else
                                            {
                                                o.ActionType = LantadexActionType.Child;
                                                o.ForeignTable = lObject;
                                            }
                                            break;
                                        case "ForeignColumns":
                                            // Column lists are '|' separated, e.g. "OrderId|Line"
                                            // gives two names. GetChildData indexes ForeignColumns
                                            // at each LocalColumns position, so ForeignColumns
                                            // needs at least as many entries as LocalColumns.
                                            if (lObject != "CB")
                                            {
                                                string[] lObject2Array = lObject.Split('|');
                                                o.ForeignColumns = lObject2Array.ToList();
                                            }
                                            else
                                            {
                                                o.ForeignColumns = new List<string>();
                                            }
                                            break;
                                        case "LocalColumns":
                                            if (lObject != "CB")
                                            {
                                                string[] lObject2Array = lObject.Split('|');
                                                o.LocalColumns = lObject2Array.ToList();
                                            }
                                            else
                                            {
                                                o.LocalColumns = new List<string>();
                                            }
                                            break;
                                        case "Image":
                                            // Only an image value of the form "BLOB:<base64>" is
                                            // decoded. Any other text leaves Image unset, and
                                            // undecodable data leaves it null, because
                                            // BitmapFromBase64 returns null instead of throwing.
                                            if (lObject.StartsWith("BLOB:"))
                                            {
                                                string[] lSplit = lObject.Split(':');
                                                if (lSplit.Length > 0)
                                                {
                                                    try
                                                    {
                                                        o.Image = BitmapFromBase64(lSplit[1]);
                                                    }
                                                    catch (Exception ex)
                                                    {

                                                    }
                                                }
                                            }
                                            break;
                                        default:
                                            break;
                                    }
                                }

                                lResult.Add(o);
                            }
                        }
                        catch (Exception lEx)
                        {
                            throw new Exception(lJsonResult);
                        }
                    }
                }
            }

            return lResult;
        }

        /// <summary>
        /// Builds the parameter list for a Child action from the current row and returns the child
        /// rows as a DataTable. Each LocalColumns entry is read from aCurrentRow and paired with
        /// the ForeignColumns entry at the same position. For example, LocalColumns [OrderId] and
        /// ForeignColumns [ParentId] on a row with OrderId 42 give "ParentId=42", and several pairs
        /// are joined with ','. An action of any other type is rejected before a request is made.
        /// </summary>
        public DataTable GetChildData(string aProjectName, LantadexAction aActionParam, DataRow aCurrentRow)
        {
            DataTable lResult = new DataTable();

            // check action
            if(aActionParam.ActionType != LantadexActionType.Child)
            {
                throw new Exception("Action should be Child");
            }

            // build params
            string lParams = "";
            for (int i = 0; i < aActionParam.LocalColumns.Count; i++)
            {
                // aCurrentRow[name] throws when the row has no such column, and a DBNull cell
                // contributes empty text, e.g. "ParentId=".
                lParams = lParams + aActionParam.ForeignColumns[i] + "=" + aCurrentRow[aActionParam.LocalColumns[i]].ToString();
                if (i < aActionParam.LocalColumns.Count - 1)
                    lParams += ",";
            }

            lResult = GetChildData(aProjectName, aActionParam, lParams);

            return lResult;
        }
        /// <summary>
        /// Sends the prepared parameters to ExecuteAction, with the action's ForeignTable as the
        /// target, and parses the reply with the same column, prefix and row rules as GetData. The
        /// Child check is repeated here because the generic overload calls this method directly.
        /// </summary>
        private DataTable GetChildData(string aProjectName, LantadexAction aActionParam, string aParams)
        {
            DataTable lResult = new DataTable();

            // check action
            if (aActionParam.ActionType != LantadexActionType.Child)
            {
                throw new Exception("Action should be Child");
            }

            using (HttpClient client = new HttpClient(_Username, _Password))
            {
                string lURL = _BaseURL + "/ExecuteAction/" + aProjectName + "/" + aActionParam.ForeignTable + "/" + aParams + "//";
                object lValue = "";
                string lsValue = "";

                HttpWebResponse response = client.GetAsync(lURL, _Timeout);

                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string lJsonResult = reader.ReadToEnd();

                        // A reply with nothing between its brackets, such as "[]" or "[ ]", is
                        // caught here, outside the try, so the caller gets the message "No data"
                        // rather than the body.
                        if (lJsonResult.Replace("[", "").Replace("]", "").Trim() == string.Empty)
                        {
                            throw new Exception("No data");
                        }

                        JArray lJsonArray = null;

                        try
                        {
                            lJsonArray = JsonConvert.DeserializeObject<JArray>(lJsonResult);
                            IEnumerable<JToken> lJTokensLevel2 = lJsonArray.First;
                            for (int i = 0; i < lJTokensLevel2.Count(); i++)
                            {
                                JToken lJToken2 = lJTokensLevel2.ElementAt(i);
                                lResult.Columns.Add(lJToken2.Path.Replace("[0].", ""));
                            }

                            List<object> lValueArray = new List<object>();
                            foreach (JToken jt in lJsonArray)
                            {
                                lValueArray.Clear();
                                lJTokensLevel2 = jt;
                                for (int i = 0; i < lJTokensLevel2.Count(); i++)
                                {
                                    JToken lJToken = lJTokensLevel2.ElementAt(i);

                                    lValue = lJToken.First != null ? (lJToken.First.Type == JTokenType.Null ? DBNull.Value : lJToken.First.Value<object>()) : "";
                                    if (lValue != null)
                                    {
                                        lsValue = lValue.ToString();

                                        if (lsValue.StartsWith("BLOB:"))
                                        {
                                            lValue = lsValue.Split(':')[1].Trim();
                                            lValue = ExtensionMethods.FromBase64ToBytes(lValue.ToString());

                                            if (lResult.Columns[i].DataType == typeof(string))
                                                lResult.Columns[i].DataType = typeof(byte[]);
                                        }
                                        else if (lsValue.StartsWith("DT:"))
                                        {
                                            DateTime lDT;
                                            DateTime.TryParse(lsValue.Substring("DT:".Length).Trim(), out lDT);
                                            lValue = lDT;

                                            if (lResult.Columns[i].DataType == typeof(string))
                                                lResult.Columns[i].DataType = typeof(DateTime);
                                        }
                                        else if (lsValue.StartsWith("REF:"))
                                        {
                                            string[] lSplit = lsValue.Split(':');
                                            lValue = lSplit[lSplit.Length - 1].Trim();

                                            if (lResult.Columns[i].Namespace.Trim() == string.Empty)
                                            {
                                                lResult.Columns[i].Namespace = lSplit[1] + "." + lSplit[2];
                                                lResult.Columns[i].Caption = lSplit[1] + "." + lSplit[3];
                                            }
                                        }
                                        else if ((lsValue == "True" || lsValue == "False") && lResult.Columns[i].DataType == typeof(string))
                                        {
                                            lResult.Columns[i].DataType = typeof(Boolean);
                                        }

                                        lValueArray.Add(lValue);
                                    }
                                }
                                lResult.Rows.Add(lValueArray.ToArray());
                            }
                        }
                        catch (Exception lEx)
                        {
                            throw new Exception(lJsonResult);
                        }
                    }
                }
            }

            return lResult;
        }

        /// <summary>
        /// Builds the parameters from aCurrentObject's public properties rather than from a
        /// DataRow, then maps the child table into TObject instances the same way GetDataAsObject
        /// does. aCurrentObject must not be null, since GetType() is called on it first. A
        /// LocalColumns name with no matching property, or a property whose value is null,
        /// contributes no pair. The Child check happens only inside the private overload, after the
        /// parameters are built.
        /// </summary>
        public List<TObject> GetChildData<TObject>(string aProjectName, LantadexAction aActionParam, object aCurrentObject)
        {
            string lParams = "";
            string lParamCaption = "";
            string lParamText = "";

            object lValue = null;
            PropertyInfo pi = null;

            List<PropertyInfo> lPropertyInfoList = new List<PropertyInfo>(aCurrentObject.GetType().GetProperties());

            // build params
            for (int i = 0; i < aActionParam.LocalColumns.Count; i++)
            {
                // Property names must match LocalColumns entries exactly. The value's ToString()
                // text is sent, e.g. an OrderId property holding 42 yields "ParentId=42" when
                // ForeignColumns has ParentId at the same position.
                pi = lPropertyInfoList.Find(t => t.Name == aActionParam.LocalColumns[i]);

                if (pi != null)
                {
                    lParamCaption = aActionParam.LocalColumns.Find(t => t == pi.Name);
                    if (!string.IsNullOrEmpty(lParamCaption))
                    {
                        lValue = pi.GetValue(aCurrentObject, null);
                        if (lValue != null)
                        {
                            lParamText = lValue.ToString();
                            lParams = lParams + aActionParam.ForeignColumns[i] + "=" + lParamText;
                            if (i < aActionParam.LocalColumns.Count - 1)
                                lParams += ",";
                        }
                    }
                }
            }

            using (DataTable lTable = GetChildData(aProjectName, aActionParam, lParams))
            {
                List<TObject> lResult = new List<TObject>();

                List<PropertyInfo> lPropertyInfoList2 = new List<PropertyInfo>(typeof(TObject).GetProperties());
                if (lPropertyInfoList2.Count == 0)
                    return lResult;   // nothing to add

                DataTableReader lDR = lTable.CreateDataReader();

                lValue = null;

                List<int> lPropertyIndexes = new List<int>();
                List<int> lColumnIndexes = new List<int>();
                int lDataIndex;

                // Same parallel index lists as in GetDataAsObject: entry k pairs a TObject
                // property with the column of the same name.
                for (int f1 = 0; f1 < lPropertyInfoList2.Count; f1++)
                {
                    for (int f2 = 0; f2 < lDR.FieldCount; f2++)
                    {
                        if (lPropertyInfoList2[f1].Name == lDR.GetName(f2))
                        {
                            lPropertyIndexes.Add(f1);
                            lColumnIndexes.Add(f2);
                        }
                    }
                }

                lDataIndex = -1;
                while (lDR.Read())
                {
                    TObject lData = Activator.CreateInstance<TObject>();

                    for (int i = 0; i < lDR.FieldCount; i++)
                    {
                        lValue = lDR.GetValue(i);
                        lDataIndex = lColumnIndexes.IndexOf(i);

                        if (lValue.GetType() == typeof(System.DBNull) || lDataIndex < 0)
                        {

                        }
                        else
                        {
                            if (lValue.GetType() == typeof(System.Guid))
                            {
                                lValue = lValue.ToString();
                            }
                            // The conversions follow the property type as in GetDataAsObject; a
                            // failure in Convert or int.Parse is not caught and leaves the method.
                            if (lPropertyInfoList2[lPropertyIndexes[lDataIndex]].PropertyType == typeof(System.DateTime))
                            {
                                lValue = System.Convert.ToDateTime(lValue);
                            }
                            else if (lPropertyInfoList2[lPropertyIndexes[lDataIndex]].PropertyType == typeof(System.Decimal))
                            {
                                lValue = System.Convert.ToDecimal(lValue);
                            }
                            else if (lPropertyInfoList2[lPropertyIndexes[lDataIndex]].PropertyType == typeof(System.Int32))
                            {
                                lValue = int.Parse(lValue.ToString());
                            }
                            // Falls back to the value's text when the typed assignment is
                            // rejected; a second rejection propagates.
                            try
                            {
                                lPropertyInfoList2[lPropertyIndexes[lDataIndex]].SetValue(lData, lValue, null);
                            }
                            catch
                            {
                                lPropertyInfoList2[lPropertyIndexes[lDataIndex]].SetValue(lData, lValue.ToString(), null);
                            }
                        }
                    }

                    lResult.Add(lData);
                }

                return lResult;
            }
        }

        /// <summary>
        /// Requests a report in the chosen form, with aReportType sent as its underlying integer in
        /// the path, and returns one object per string in the reply array: decoded text for Html, a
        /// byte array for Images and a MemoryStream for Pdf. For any other report type, each entry
        /// adds a bare object to the list.
        /// </summary>
        public List<Object> GetReport(string aProjectName, string aObjectName, LantadexReportType aReportType, string aParams)
        {
            List<object> lResult = new List<object>();

            using (HttpClient client = new HttpClient(_Username, _Password))
            {
                string lURL = _BaseURL + "/GetReport/" + aProjectName + "/" + aObjectName + "/" + ((int)aReportType).ToString() + "/" + aParams + "//";

                HttpWebResponse response = client.GetAsync(lURL, _Timeout);

                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string lJsonResult = reader.ReadToEnd();
                        try
                        {
                            string[] lJsonArray = JsonConvert.DeserializeObject<string[]>(lJsonResult);
                            foreach (string s in lJsonArray)
                            {
                                Object o = new Object();

                                switch (aReportType)
                                {
                                    case LantadexReportType.Html:
                                        // StringFromBase64 and Convert.FromBase64String throw on
                                        // malformed base64, which the catch reports with the body;
                                        // a malformed Pdf entry instead adds null, because
                                        // StreamFromBase64 swallows the error.
                                        o = StringFromBase64(s);
                                        break;
                                    case LantadexReportType.Images:
                                        o = Convert.FromBase64String(s);
                                        break;
                                    case LantadexReportType.Pdf:
                                        o = StreamFromBase64(s);
                                        break;
                                    default:
                                        break;
                                }

                                lResult.Add(o);
                            }
                        }
                        catch (Exception lEx)
                        {
                            throw new Exception(lJsonResult);
                        }
                    }
                }
            }

            return lResult;
        }

        /// <summary>
        /// Makes two requests: first GetUserInfo, throwing when AiReports is false, then the report
        /// itself. The first string of the reply array is converted by
        /// ExtensionMethods.FromBase64ToBytes and written into the returned stream.
        /// </summary>
        public MemoryStream GetAiReport(string aProjectName, string aPrompt)
        {
            LantadexUserInfo ui = this.GetUserInfo();
            if(ui.AiReports==false)
            {
                throw new Exception("No permission to use AiReports services");
            }

            MemoryStream lResult = new MemoryStream();

            using (HttpClient client = new HttpClient(_Username, _Password))
            {
                // Only the prompt is escaped with Uri.EscapeDataString, so spaces and slashes stay
                // inside one segment, e.g. "top 5/region" becomes "top%205%2Fregion". The project
                // name and the stored key are inserted as they are.
                string lURL = _BaseURL + "/GetAiReport/" + aProjectName + "/" + this._OpenAiKey + "/1/" + Uri.EscapeDataString(aPrompt) + "//";

                HttpWebResponse response = client.GetAsync(lURL, _Timeout);

                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string lJsonResult = reader.ReadToEnd();
                        try
                        {
                            string[] lJsonArray = JsonConvert.DeserializeObject<string[]>(lJsonResult);
                            // First() throws on an empty array, which the catch reports with the
                            // body; the null test covers a JSON null as the first entry, which
                            // returns an empty stream.
                            if (lJsonArray.First() != null)
                            {
                                byte[] lBytes = ExtensionMethods.FromBase64ToBytes(lJsonArray.First()) ;
                                // Write leaves Position at the end of the data, so a caller must
                                // seek back to 0 before reading the returned stream.
                                lResult.Write(lBytes, 0, lBytes.Length);
                            } 
                        }
                        catch (Exception lEx)
                        {
                            throw new Exception(lJsonResult);
                        }
                    }
                }
            }

            return lResult;
        }
        /// <summary>
        /// Same permission check and URL shape as GetAiReport, but without the fixed "/1/" segment.
        /// The first reply string is turned into text by ExtensionMethods.FromBase64StringToString,
        /// and an empty string is returned when that entry is null.
        /// </summary>
        public string GetAiReportAsHtml(string aProjectName, string aPrompt)
        {
            string lResult = "";

            LantadexUserInfo ui = this.GetUserInfo();
            if (ui.AiReports == false)
            {
                throw new Exception("No permission to use AiReports services");
            }

            using (HttpClient client = new HttpClient(_Username, _Password))
            {
                string lURL = _BaseURL + "/GetAiReportAsHtml/" + aProjectName + "/" + this._OpenAiKey + "/" + Uri.EscapeDataString(aPrompt) + "//";

                HttpWebResponse response = client.GetAsync(lURL, _Timeout);

                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string lJsonResult = reader.ReadToEnd();
                        try
                        {
                            string[] lJsonArray = JsonConvert.DeserializeObject<string[]>(lJsonResult);
                            if (lJsonArray.First() != null)
                            {
                                lResult = ExtensionMethods.FromBase64StringToString(lJsonArray.First());
                            }
                        }
                        catch (Exception lEx)
                        {
                            throw new Exception(lJsonResult);
                        }
                    }
                }
            }

            return lResult;
        }
        /// <summary>
        /// Matches GetAiReport apart from the endpoint and the missing "/1/" segment; the returned
        /// stream again has its Position at the end of the written bytes.
        /// </summary>
        public MemoryStream GetAiReportAsXls(string aProjectName, string aPrompt)
        {
            LantadexUserInfo ui = this.GetUserInfo();
            if (ui.AiReports == false)
            {
                throw new Exception("No permission to use AiReports services");
            }

            MemoryStream lResult = new MemoryStream();

            using (HttpClient client = new HttpClient(_Username, _Password))
            {
                string lURL = _BaseURL + "/GetAiReportAsXls/" + aProjectName + "/" + this._OpenAiKey + "/" + Uri.EscapeDataString(aPrompt) +"//"; 

                HttpWebResponse response = client.GetAsync(lURL, _Timeout);

                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string lJsonResult = reader.ReadToEnd();
                        try
                        {
                            string[] lJsonArray = JsonConvert.DeserializeObject<string[]>(lJsonResult);
                            if (lJsonArray.First() != null)
                            {
                                byte[] lBytes = ExtensionMethods.FromBase64ToBytes(lJsonArray.First());
                                lResult.Write(lBytes, 0, lBytes.Length);
                            }
                        }
                        catch (Exception lEx)
                        {
                            throw new Exception(lJsonResult);
                        }
                    }
                }
            }

            return lResult;
        }

        /// <summary>
        /// Sends one object to the server for storage. The JSON text is wrapped in brackets to form
        /// a one-element array, e.g. {"Id":1} becomes [{"Id":1}], then converted by
        /// ExtensionMethods.ToBase64String and handed to client.UpdateObj rather than placed in the
        /// URL. The first string of the reply must be "SUCCESS"; any other text is thrown as the
        /// exception message.
        /// </summary>
        public void UpdateObject(string aProjectName, string aObjectName, string aObjectAsJson)
        {
            using (HttpClient client = new HttpClient(_Username, _Password))
            {
                string lObject = ExtensionMethods.ToBase64String("[" + aObjectAsJson + "]");
                string lURL = _BaseURL + "/UpdateObject/" + aProjectName + "/" + aObjectName + "//";

                HttpWebResponse response = client.UpdateObj(lURL, lObject);

                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string lJsonResult = reader.ReadToEnd();
                        try
                        {
                            string[] lJsonArray = JsonConvert.DeserializeObject<string[]>(lJsonResult);
                            if (lJsonArray.First() != "SUCCESS")
                            {
                                throw new Exception(lJsonArray.First());
                            }
                        }
                        catch (Exception lEx)
                        {
                            // This catch keeps only the message: a reply other than SUCCESS
                            // arrives as that reply text, an empty reply array gives First()'s
                            // InvalidOperationException message, and a body that is not a JSON
                            // string array gives the JSON reader's message rather than the body.
                            throw new Exception(lEx.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same encoding, SUCCESS check and error reporting as UpdateObject, sent to the
        /// UpdateObjectEx endpoint.
        /// </summary>
        public void UpdateObjectEx(string aProjectName, string aObjectName, string aObjectAsJson)
        {
            using (HttpClient client = new HttpClient(_Username, _Password))
            {
                string lObject = ExtensionMethods.ToBase64String("[" + aObjectAsJson + "]");
                string lURL = _BaseURL + "/UpdateObjectEx/" + aProjectName + "/" + aObjectName + "//";

                HttpWebResponse response = client.UpdateObj(lURL, lObject);

                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string lJsonResult = reader.ReadToEnd();
                        try
                        {
                            string[] lJsonArray = JsonConvert.DeserializeObject<string[]>(lJsonResult);
                            if (lJsonArray.First() != "SUCCESS")
                            {
                                throw new Exception(lJsonArray.First());
                            }
                        }
                        catch (Exception lEx)
                        {
                            throw new Exception(lEx.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the response body exactly as received, without parsing it, so the caller gets
        /// whatever text the server sends.
        /// </summary>
        public string GetObjectDefAsJson(string aProjectName, string aObjectName)
        {
            string lResult = null;

            using (HttpClient client = new HttpClient(_Username, _Password))
            {
                string lURL = _BaseURL + "/GetObjectDef/" + aProjectName + "/" + aObjectName + "//";

                HttpWebResponse response = client.GetAsync(lURL, _Timeout);

                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string lJsonResult = reader.ReadToEnd();
                        try
                        {
                            lResult = lJsonResult;
                        }
                        catch (Exception lEx)
                        {
                            throw new Exception(lJsonResult);
                        }
                    }
                }
            }

            return lResult;
        }

        /// <summary>
        /// Copies the reply, a JSON array of strings, into a list in the same order; a JSON null
        /// entry is kept as a null string.
        /// </summary>
        public List<string> GetFunctionParams(string aProjectName, string aObjectName)
        {
            List<string> lResult = new List<string>();

            using (HttpClient client = new HttpClient(_Username, _Password))
            {
                string lURL = _BaseURL + "/GetFunctionParams/" + aProjectName + "/" + aObjectName + "//";

                HttpWebResponse response = client.GetAsync(lURL, _Timeout);

                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string lJsonResult = reader.ReadToEnd();
                        try
                        {
                            string[] lJsonArray = JsonConvert.DeserializeObject<string[]>(lJsonResult);
                            foreach (string s in lJsonArray)
                            {                                
                                lResult.Add(s);
                            }
                        }
                        catch (Exception lEx)
                        {
                            throw new Exception(lJsonResult);
                        }
                    }
                }
            }

            return lResult;
        }

        /// <summary>
        /// Runs a server-side function with "Name=Value" pairs joined by ',' and sorts the reply by
        /// its prefix into "MAP:", "BROWSE:" and "DATA:" results, or a plain message for anything
        /// else. A null aParams sends an empty parameter segment, e.g. "/ExecuteFunction/P/F///".
        /// </summary>
        public LantadexFunctionResult ExecuteFunction(string aProjectName, string aObjectName, List<LantadexFunctionParam> aParams)
        {
            LantadexFunctionResult lResult = new LantadexFunctionResult();

            using (HttpClient client = new HttpClient(_Username, _Password))
            {
                // build params
                string lParams = "";

                if (aParams != null)
                {
                    for (int i = 0; i < aParams.Count; i++)
                    {
                        // Names and values are joined as given, e.g. [(From, 1), (To, 9)] gives
                        // "From=1,To=9".
                        lParams = lParams + aParams[i].Name + "=" + aParams[i].Value;
                        if (i < aParams.Count - 1)
                            lParams += ",";
                    }
                }

                // In a URL a '?' starts the query string, so every '?' is replaced by '.' to keep
                // the parameters inside the path; a value "a?b" reaches the server as "a.b".
                string lURL = _BaseURL + "/ExecuteFunction/" + aProjectName + "/" + aObjectName + "/" + lParams.Replace("?", ".") + "//";

                HttpWebResponse response = client.GetAsync(lURL, _Timeout);

                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string lJsonResult = reader.ReadToEnd();
                        try
                        {
                            // Every '[', ']' and '"' in the body is removed, so ["MAP:x"] becomes
                            // MAP:x; the same removal also drops those characters from a plain
                            // message's own text.
                            string lObject = lJsonResult.Replace("[", "").Replace("]","").Replace("\"","");

                            if (lObject.StartsWith("MAP:"))
                            {
                                lResult.ResultType = LantadexFunctionResultType.Map;
                                // Split(':')[1] keeps only the text up to the next colon, e.g.
                                // "MAP:52.1,4.3" gives "52.1,4.3" but "MAP:a:b" gives "a"; BROWSE
                                // uses Substring, so its content keeps any later colons.
                                lResult.Content = lObject.Split(':')[1];
                            }
                            else if (lObject.StartsWith("BROWSE:"))
                            {
                                lResult.ResultType = LantadexFunctionResultType.Browse;
                                lResult.Content = lObject.Substring("BROWSE:".Length);
                            }
                            else if (lObject.StartsWith("DATA:"))
                            {
                                lResult.ResultType = LantadexFunctionResultType.Data;
                                // The payload is decoded to text and parsed as a JSON array into
                                // ContentObjects. Text that is not such an array leaves
                                // ContentObjects empty, while Content still holds the decoded
                                // text.
                                lResult.Content = ExtensionMethods.FromBase64StringToString(lObject.Split(':')[1]);
                                try
                                {
                                    lResult.ContentObjects = JsonConvert.DeserializeObject<List<object>>(lResult.Content);
                                }
                                catch (Exception lSerEx)
                                {
                                    lResult.ContentObjects = new List<object>();
                                }
                            }
                            else
                            {
                                lResult.ResultType = LantadexFunctionResultType.Message;
                                lResult.Content = lObject;
                            }
                        }
                        catch (Exception lEx)
                        {
                            throw new Exception(lJsonResult);
                        }
                    }
                }
            }

            return lResult;
        }

        /// <summary>
        /// Returns the reply's strings in order, as GetFunctionParams does, for the named custom
        /// button of the given object.
        /// </summary>
        public List<string> GetCustomButtonParams(string aProjectName, string aObjectName, string aCustomButton)
        {
            List<string> lResult = new List<string>();

            using (HttpClient client = new HttpClient(_Username, _Password))
            {
                string lURL = _BaseURL + "/GetCustomButtonParams/" + aProjectName + "/" + aObjectName + "/" + aCustomButton + "//";

                HttpWebResponse response = client.GetAsync(lURL, _Timeout);

                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string lJsonResult = reader.ReadToEnd();
                        try
                        {
                            string[] lJsonArray = JsonConvert.DeserializeObject<string[]>(lJsonResult);
                            foreach (string s in lJsonArray)
                            {
                                lResult.Add(s);
                            }
                        }
                        catch (Exception lEx)
                        {
                            throw new Exception(lJsonResult);
                        }
                    }
                }
            }

            return lResult;
        }
        /// <summary>
        /// Sends the current object together with the button name and parameters, and sorts the
        /// reply with the same MAP, BROWSE, DATA and message rules as ExecuteFunction. Unlike
        /// there, aParams must not be null because its Count is read without a check, and '?' is
        /// not replaced. For a DATA reply only Content is filled, and ContentObjects keeps the
        /// value a new LantadexFunctionResult holds.
        /// </summary>
        public LantadexFunctionResult ExecuteCustomButton(string aProjectName, string aObjectName, object aCurrentObject, string aCustomButton, List<LantadexFunctionParam> aParams)
        {
            LantadexFunctionResult lResult = new LantadexFunctionResult();

            using (HttpClient client = new HttpClient(_Username, _Password))
            {
                // build params
                string lParams = "";
                for (int i = 0; i < aParams.Count; i++)
                {
                    lParams = lParams + aParams[i].Name + "=" + aParams[i].Value;
                    if (i < aParams.Count - 1)
                        lParams += ",";
                }

                // serialize current object
                string lCurrentObjectJSON = JsonConvert.SerializeObject(aCurrentObject);

                // save current object as base64
                string lCurrentObjectJSONBase64 = ExtensionMethods.ToBase64String(lCurrentObjectJSON);

                // The encoded object sits between the object name and the button name, so the URL
                // length grows with the size of the serialized object.
                string lURL = _BaseURL + "/ExecuteCustomButton/" + aProjectName + "/" + aObjectName + "/" + lCurrentObjectJSONBase64 + "/" + aCustomButton + "/" + lParams + "//";

                HttpWebResponse response = client.GetAsync(lURL, _Timeout);

                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string lJsonResult = reader.ReadToEnd();
                        try
                        {
                            string lObject = lJsonResult.Replace("[", "").Replace("]", "").Replace("\"", "");

                            if (lObject.StartsWith("MAP:"))
                            {
                                lResult.ResultType = LantadexFunctionResultType.Map;
                                lResult.Content = lObject.Split(':')[1];
                            }
                            else if (lObject.StartsWith("BROWSE:"))
                            {
                                lResult.ResultType = LantadexFunctionResultType.Browse;
                                lResult.Content = lObject.Substring("BROWSE:".Length);
                            }
                            else if (lObject.StartsWith("DATA:"))
                            {
                                lResult.ResultType = LantadexFunctionResultType.Data;
                                lResult.Content = ExtensionMethods.FromBase64StringToString(lObject.Split(':')[1]);
                                object lCurrentObject = JsonConvert.DeserializeObject<object>(lResult.Content);
                            }
                            else
                            {
                                lResult.ResultType = LantadexFunctionResultType.Message;
                                lResult.Content = lObject;
                            }
                        }
                        catch (Exception lEx)
                        {
                            throw new Exception(lJsonResult);
                        }
                    }
                }
            }

            return lResult;
        }

        /// <summary>
        /// Needs the AiTranscription flag, checked through an extra GetUserInfo request. It writes
        /// the content of aFile to "lantadex.mp4" in the process's current directory, replacing any
        /// earlier file of that name, and uploads that file. The first reply string is decoded to
        /// text; text starting with "ERROR:" is thrown, and the catch passes on its message, so the
        /// caller sees the decoded error. The key comes from the argument, not from the
        /// constructor.
        /// </summary>
        public string GetAudioScript(MemoryStream aFile, string aOpenAiKey = "")
        {
            string lResult = "";

            LantadexUserInfo ui = this.GetUserInfo();
            if (ui.AiTranscription == false)
            {
                throw new Exception("No permission to use AiTranscription services");
            }

            using (HttpClient client = new HttpClient(_Username, _Password))
            {
                string lURL = _BaseURL + "/GetAudioScript/" + aOpenAiKey + "//";

                using (FileStream fs = new FileStream("lantadex.mp4", System.IO.FileMode.Create))
                {
                    // MemoryStream.ToArray copies the whole content regardless of the current
                    // Position, so the caller need not rewind aFile.
                    byte[] lBytes = aFile.ToArray();
                    fs.Write(lBytes, 0, lBytes.Length);
                    fs.Flush();
                    fs.Close();   
                }

                // Upload receives the path of the written file, not the stream.
                HttpWebResponse response = client.Upload(lURL, "lantadex.mp4");

                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string lJsonResult = reader.ReadToEnd();
                        try
                        {
                            string[] lJsonArray = JsonConvert.DeserializeObject<string[]>(lJsonResult);
                            // An empty reply array returns an empty string rather than failing.
                            if(lJsonArray.Count()>0)
                            {
                                string s = lJsonArray.First();
                                s = ExtensionMethods.FromBase64StringToString(s);
                                if (s.StartsWith("ERROR:"))
                                {
                                    throw new Exception(s);
                                }
                                lResult = s;
                            }
                        }
                        catch (Exception lEx)
                        {
                            throw new Exception(lEx.Message);
                        }
                    }
                }
            }

            return lResult;
        }
        /// <summary>
        /// Needs the AiScanner flag. It writes aFile to a temporary .jpg file and uploads it, with
        /// the template placed in the URL after ExtensionMethods.ToBase64String. The first reply
        /// string is tested for "ERROR:" before decoding, so errors are expected as plain text and
        /// results as base64; the decoded text is returned, or an empty string for an empty reply
        /// array.
        /// </summary>
        public string GetImageAsJson(MemoryStream aFile, string aProjectName, string aTemplate, string aOpenAiKey = "")
        {
            string lResult = "";

            LantadexUserInfo ui = this.GetUserInfo();
            if (ui.AiScanner == false)
            {
                throw new Exception("No permission to use AiScanner services");
            }

            using (HttpClient client = new HttpClient(_Username, _Password))
            {
                string lURL = _BaseURL + "/GetImageAsJson/" + aProjectName + "/" + ExtensionMethods.ToBase64String(aTemplate) + "/" + aOpenAiKey + "//";

                // GetTempFileName creates an empty .tmp file and returns its full path, and
                // ChangeExtension changes only the name. Path.Combine returns a rooted second
                // argument unchanged, so the bytes go to a .jpg next to that .tmp file.
                string lFilename = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Path.ChangeExtension(Path.GetTempFileName(), ".jpg"));

                using (FileStream fs = new FileStream(lFilename, System.IO.FileMode.OpenOrCreate))
                {
                    byte[] lBytes = aFile.ToArray();
                    fs.Write(lBytes, 0, lBytes.Length);
                    fs.Flush();
                    fs.Close();
                }

                HttpWebResponse response = client.Upload(lURL, lFilename);

                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string lJsonResult = reader.ReadToEnd();
                        try
                        {
                            string[] lJsonArray = JsonConvert.DeserializeObject<string[]>(lJsonResult);
                            if (lJsonArray.Count() > 0)
                            {
                                string s = lJsonArray.First();
                                if (s.StartsWith("ERROR:"))
                                {
                                    throw new Exception(s);
                                }
                                s = ExtensionMethods.FromBase64StringToString(s);
                                lResult = s;
                            }
                        }
                        catch (Exception lEx)
                        {
                            throw new Exception(lEx.Message);
                        }
                    }
                }
            }

            return lResult;
        }
        /// <summary>
        /// Same permission check, temporary-file upload and reply handling as GetImageAsJson, with
        /// a .pdf file and the GetPdfAsJson endpoint.
        /// </summary>
        public string GetPdfAsJson(MemoryStream aFile, string aProjectName, string aTemplate, string aOpenAiKey = "")
        {
            string lResult = "";

            LantadexUserInfo ui = this.GetUserInfo();
            if (ui.AiScanner == false)
            {
                throw new Exception("No permission to use AiScanner services");
            }

            using (HttpClient client = new HttpClient(_Username, _Password))
            {
                string lURL = _BaseURL + "/GetPdfAsJson/" + aProjectName + "/" + ExtensionMethods.ToBase64String(aTemplate) + "/" + aOpenAiKey + "//";

                string lFilename = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Path.ChangeExtension(Path.GetTempFileName(), ".pdf"));

                using (FileStream fs = new FileStream(lFilename, System.IO.FileMode.OpenOrCreate))
                {
                    byte[] lBytes = aFile.ToArray();
                    fs.Write(lBytes, 0, lBytes.Length);
                    fs.Flush();
                    fs.Close();
                }

                HttpWebResponse response = client.Upload(lURL, lFilename);

                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string lJsonResult = reader.ReadToEnd();
                        try
                        {
                            string[] lJsonArray = JsonConvert.DeserializeObject<string[]>(lJsonResult);
                            if (lJsonArray.Count() > 0)
                            {
                                string s = lJsonArray.First();
                                if (s.StartsWith("ERROR:"))
                                {
                                    throw new Exception(s);
                                }
                                s = ExtensionMethods.FromBase64StringToString(s);
                                lResult = s;
                            }
                        }
                        catch (Exception lEx)
                        {
                            throw new Exception(lEx.Message);
                        }
                    }
                }
            }

            return lResult;
        }

        /// <summary>
        /// Works like GetPdfAsJson, but the URL also names an object of the project, between the
        /// project name and the encoded template.
        /// </summary>
        public string GetDocumentAsJson(MemoryStream aFile, string aProjectName, string aObjectName, string aTemplate, string aOpenAiKey ="")
        {
            string lResult = "";

            LantadexUserInfo ui = this.GetUserInfo();
            if (ui.AiScanner == false)
            {
                throw new Exception("No permission to use AiScanner services");
            }

            using (HttpClient client = new HttpClient(_Username, _Password))
            {
                string lURL = _BaseURL + "/GetDocumentAsJson/" + aProjectName + "/" + aObjectName + "/" + ExtensionMethods.ToBase64String(aTemplate) + "/" + aOpenAiKey + "//";

                string lFilename = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Path.ChangeExtension(Path.GetTempFileName(), ".pdf"));

                using (FileStream fs = new FileStream(lFilename, System.IO.FileMode.OpenOrCreate))
                {
                    byte[] lBytes = aFile.ToArray();
                    fs.Write(lBytes, 0, lBytes.Length);
                    fs.Flush();
                    fs.Close();
                }

                HttpWebResponse response = client.Upload(lURL, lFilename);

                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string lJsonResult = reader.ReadToEnd();
                        try
                        {
                            string[] lJsonArray = JsonConvert.DeserializeObject<string[]>(lJsonResult);
                            if (lJsonArray.Count() > 0)
                            {
                                string s = lJsonArray.First();
                                if (s.StartsWith("ERROR:"))
                                {
                                    throw new Exception(s);
                                }
                                s = ExtensionMethods.FromBase64StringToString(s);
                                lResult = s;
                            }
                        }
                        catch (Exception lEx)
                        {
                            throw new Exception(lEx.Message);
                        }
                    }
                }
            }

            return lResult;
        }

        /// <summary>
        /// Needs the AiAssistant flag and, for the DALLE engine, also AiImages; both are read from
        /// a single GetUserInfo call. The engine is sent as a lowercase word, e.g. GPT as "gpt",
        /// and an enum value outside the three cases sends an empty engine segment. The prompt is
        /// escaped, while the key argument is inserted as given.
        /// </summary>
        public string CallOpenAi(string aPrompt, LantadexOpenAiEngine aiEngine, string aOpenAiKey = "")
        {
            string lResult = "";

            LantadexUserInfo ui = this.GetUserInfo();
            if (ui.AiAssistant == false)
            {
                throw new Exception("No permission to use AiAssistant services");
            }

            using (HttpClient client = new HttpClient(_Username, _Password))
            {
                string lEngine = "";
                switch (aiEngine)
                {
                    case LantadexOpenAiEngine.Davinci:
                        lEngine = "davinci";
                        break;
                    case LantadexOpenAiEngine.GPT:
                        lEngine = "gpt";
                        break;
                    case LantadexOpenAiEngine.DALLE:
                        lEngine = "dalle";
                        if (ui.AiImages == false)
                        {
                            throw new Exception("No permission to use AiImages services");
                        }
                        break;
                    default:
                        break;
                }

                // The segment order here is prompt, key, engine; there is no project segment.
                string lURL = _BaseURL + "/CallOpenAi/" + Uri.EscapeDataString(aPrompt) + "/" + aOpenAiKey + "/" + lEngine + "//";

                HttpWebResponse response = client.GetAsync(lURL, this._Timeout);

                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string lJsonResult = reader.ReadToEnd();
                        try
                        {
                            string[] lJsonArray = JsonConvert.DeserializeObject<string[]>(lJsonResult);
                            if (lJsonArray.Count() > 0)
                            {
                                string s = lJsonArray.First();
                                s = ExtensionMethods.FromBase64StringToString(s);
                                // An "ERROR:" reply is thrown here, but the catch below replaces
                                // every exception with one carrying the raw body, so the caller
                                // receives the response as sent rather than the decoded error
                                // text.
                                if (s.StartsWith("ERROR:"))
                                {
                                    throw new Exception(s);
                                }
                                lResult = s;
                            }
                        }
                        catch (Exception lEx)
                        {
                            throw new Exception(lJsonResult);
                        }
                    }
                }
            }

            return lResult;
        }
    }
}
