/*
 * Connects to a Lantadex server with the three command-line arguments, prints the user's flags and
 * project names, then lists the objects of the first project and prints the rows of its first
 * data-entry object, one line per row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace TelnoRex
{
    // Lists what a Lantadex user sees: lantadexexample <server URL> <user> <password>
    public static class Program
    {
        public static void Main(string[] aArgs)
        {
            // Arguments are read by position (URL, user, password), so fewer than three throws
            // IndexOutOfRangeException.
            LantadexAPI lApi = new LantadexAPI(aArgs[0], aArgs[1], aArgs[2]);

            LantadexUserInfo lUser = lApi.GetUserInfo();
            Console.WriteLine("User " + lUser.Username + ": Superuser=" + lUser.Superuser + " AiReports=" + lUser.AiReports + " AiAssistant=" + lUser.AiAssistant
                + " AiScanner=" + lUser.AiScanner + " AiImages=" + lUser.AiImages + " AiTranscription=" + lUser.AiTranscription);

            List<LantadexProject> lProjects = lApi.ListProjects();
            foreach (LantadexProject lProject in lProjects)
            {
                Console.WriteLine("Project " + lProject.Name);
            }

            // Needs at least one project; an empty list throws ArgumentOutOfRangeException here.
            string lProjectName = lProjects[0].Name;
            List<LantadexObject> lObjects = lApi.ListObjects(lProjectName);
            foreach (LantadexObject lObject in lObjects)
            {
                Console.WriteLine("  " + lObject.ObjectType + " " + lObject.Name + " (" + lObject.Category + ")");
            }

            // First throws InvalidOperationException if the project has no DataEntry object.
            LantadexObject lDataEntry = lObjects.First(o => o.ObjectType == LantadexObjectType.DataEntry);
            DataTable lTable = lApi.GetData(lProjectName, lDataEntry.Name, "");
            Console.WriteLine("Rows of " + lDataEntry.Name + ":");
            foreach (DataRow lRow in lTable.Rows)
            {
                // Byte-array cells print as Base64, for example bytes 1, 2, 3 become "AQID"; other
                // cells use ToString, so DBNull prints as an empty string.
                Console.WriteLine("  " + string.Join(" | ", lRow.ItemArray.Select(v => v is byte[] ? Convert.ToBase64String((byte[])v) : v.ToString())));
            }
        }
    }
}
