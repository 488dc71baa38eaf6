/*
 * Plain data holders for users, projects, objects, references, actions and function results, plus
 * extension helpers. The helpers encode bitmaps as PNG bytes or Base64 text, convert strings to
 * and from UTF-8 Base64, read or set properties by name through reflection, and join string lists
 * with commas. The data types carry no logic beyond their properties.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Text;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Serialization;
using System.Collections.Concurrent;
using System.Reflection;

namespace TelnoRex
{
    public class LantadexUserInfo 
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public bool Superuser { get; set; }
        public bool AiReports { get; set; }
        public bool AiAssistant { get; set; }
        public bool AiScanner { get; set; }
        public bool AiImages { get; set; }
        public bool AiTranscription { get; set; }
    }

    public class LantadexProject
    {
        public string Name { get; set; }
        public Bitmap Image { get; set; }
    }

    public class LantadexParam
    {
        public string Name { get; set; }
        public Dictionary<string, string> Values { get; set; }
   }

    public class LantadexObject
    {
        public string Name { get; set; }
        public string Category { get; set; }
        public Bitmap Image { get; set; }
        public LantadexObjectType ObjectType { get; set; }
    }

    public class LantadexReferenceField
    {
       public string Name { get; set;}
       public object Value { get; set; }
       public string RefTable { get; set;}
       public string RefId { get; set;}
       public string RefDisplayField { get; set;}
    }

    /// <summary>
    /// Adds a chart type to the name, category, image and object type inherited from
    /// LantadexObject.
    /// </summary>
    public class LantadexDashboardObject : LantadexObject
    {
        public LantadexChartType ChartType { get; set; }
    }

    public class LantadexFunctionParam
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class LantadexFunctionResult
    {
        public string Content { get; set; }
        public List<object> ContentObjects { get; set; }
        public LantadexFunctionResultType ResultType { get; set; }
    }


    public class LantadexAction
    {
        public string Caption { get; set; }
        public LantadexActionType ActionType { get; set; }
        public string ForeignTable { get; set; }
        public List<string> ForeignColumns { get; set; }
        public List<string> LocalColumns { get; set; }
        public Bitmap Image { get; set; }
    }

    public static class ExtensionMethods
    {
        /// <summary>
        /// Always encodes as PNG, whatever format the bitmap was loaded from.
        /// </summary>
        public static byte[] ToBytes(this Bitmap aBMP)
        {
            byte[] retVal = null;
            using (MemoryStream ms = new MemoryStream())
            {
                aBMP.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                retVal = ms.ToArray();
            }
            return retVal;
        }
        /// <summary>
        /// Produces the same PNG bytes as ToBytes, then encodes them as Base64.
        /// </summary>
        public static string ToBase64String(this Bitmap aBMP)
        {
            byte[] retVal = null;
            using (MemoryStream ms = new MemoryStream())
            {
                aBMP.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                retVal = ms.ToArray();
            }
            return Convert.ToBase64String(retVal);
        }
        /// <summary>
        /// Encodes the text as UTF-8 before Base64, for example "Hi" gives bytes 0x48 0x69 and the
        /// result "SGk=". FromBase64StringToString reverses it.
        /// </summary>
        public static string ToBase64String(this string aInput)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(aInput));
        }
        /// <summary>
        /// Convert.FromBase64String throws FormatException when the input is not valid Base64.
        /// </summary>
        public static string FromBase64StringToString(this string aInput)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(aInput));
        }
        public static byte[] FromBase64ToBytes(this string aInput)
        {
            return Convert.FromBase64String(aInput);
        }

        /// <summary>
        /// Matches only public properties, by exact, case-sensitive name. When no property matches,
        /// nothing happens and no error is raised; a Value of the wrong type makes
        /// PropertyInfo.SetValue throw.
        /// </summary>
        public static void SetValue(this object aObject, string PropertyName, object Value)
        {
            var myPropertyInfo = aObject.GetType().GetProperties();
             var theProperty = myPropertyInfo.FirstOrDefault(t => t.Name == PropertyName);

            if (theProperty != null)
            {
                theProperty.SetValue(aObject, Value, null);
            }
        }

        /// <summary>
        /// Returns the first public property whose name matches exactly, or null when none does.
        /// </summary>
        public static System.Reflection.PropertyInfo GetProperty(this object aObject, string PropertyName)
        {
            var myPropertyInfo = aObject.GetType().GetProperties();
            var theProperty = myPropertyInfo.FirstOrDefault(t => t.Name == PropertyName);

            if (theProperty != null)
            {
                return theProperty;
            }

            return null;
        }

        /// <summary>
        /// Joins the items with commas and no spaces; a null or empty list gives "". For
        /// ["a","b","c"], a comma follows index 0 and index 1 but not index 2, giving "a,b,c".
        /// </summary>
        public static string ToCommaSeperated(this List<string> aList)
        {
            string Result = "";
            if (aList == null) return Result;
            for (int i = 0; i < aList.Count; i++)
            {
                Result += aList[i];
                if (i < aList.Count - 1) Result += ",";
            }
            return Result;
        }
    }
}
