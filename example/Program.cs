/*
 * Makes two SharePointCrud instances for one site URL. The first has an empty password and only
 * runs Authenticate. The second authenticates and then, in order, calls CreateFolder, writes two
 * UTF-8 files with CreateFile, reads one back with GetFileBytes and prints each entry GetFiles
 * returns for the folder.
 */
using System;
using System.Text;
using SharePointCrudLibrary;

namespace Example
{
    // Runs a few jobs of SharePointCrud against the SharePoint stand-in in stubs/ and prints what
    // came back.
    public static class Program
    {
        public static void Main()
        {
            const string siteUrl = "https://localhost/sites/example";
            const string folder = "/sites/example/Shared Documents/Reports/2026";

            SharePointCrud noPassword = new SharePointCrud(siteUrl, "alice", "");
            Console.WriteLine("Authenticate with an empty password: " + noPassword.Authenticate() + " (" + noPassword.Message + ")");

            SharePointCrud crud = new SharePointCrud(siteUrl, "alice", "secret");
            Console.WriteLine("Authenticate: " + crud.Authenticate() + " (" + crud.Message + ")");
            Console.WriteLine("CreateFolder " + folder + ": " + crud.CreateFolder(folder));
            Console.WriteLine("CreateFile summary.txt: " + crud.CreateFile(folder + "/summary.txt", Encoding.UTF8.GetBytes("Quarterly summary")));
            Console.WriteLine("CreateFile figures.csv: " + crud.CreateFile(folder + "/figures.csv", Encoding.UTF8.GetBytes("month,total\n1,42\n")));
            // GetString decodes with UTF-8, the encoding used at CreateFile, so the printed text
            // matches what was written.
            Console.WriteLine("GetFileBytes summary.txt: \"" + Encoding.UTF8.GetString(crud.GetFileBytes(folder + "/summary.txt")) + "\"");
            Console.WriteLine("GetFiles " + folder + ":");
            foreach (var file in crud.GetFiles(folder))
            {
                Console.WriteLine("  " + file.ServerRelativeUrl + " (" + file.Length + " bytes, version " + file.UIVersionLabel + ")");
            }
        }
    }
}
