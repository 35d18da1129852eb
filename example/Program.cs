using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Map.IM.Exchange.AddData.Framework;
using Autodesk.Map.IM.Forms;

namespace Autodesk.Map.IM.Exchange.AddData.Example
{
    /// <summary>
    /// The start: does the host's part. Opens an industry-model file as the active document, loads
    /// the plug-in into it, reads a profile, creates its sources through the factory, and runs the
    /// import (or the extract or synchronize) into the document as a command; then prints the log.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string mode = args.Length > 2 ? args[2] : "import";
            if (args.Length < 2 || args.Length > 3 || (mode != "import" && mode != "extract" && mode != "synchronize"))
            {
                Console.Error.WriteLine("usage: Example <industry-model file> <profile xml> [import|extract|synchronize]");
                return 2;
            }

            string modelFile = Path.GetFullPath(args[0]);
            string profileFile = Path.GetFullPath(args[1]);

            Document document = Application.OpenDocument(modelFile);
            document.LoadPlugIns(typeof(AddDataManager).Assembly);

            // File paths in the profile are taken from the profile's folder.
            Environment.CurrentDirectory = Path.GetDirectoryName(profileFile);
            var profile = new AddDataProfile();
            profile.ReadXml(profileFile);
            var manager = new AddDataManager();
            var invalidSources = new Dictionary<int, string>();
            manager.LoadProfile(profile, true, invalidSources, new DataSourceFactory());
            foreach (KeyValuePair<int, string> invalid in invalidSources)
            {
                Console.Error.WriteLine("Profile entry {0} has no source: {1}", invalid.Key, invalid.Value);
            }

            manager.DataTarget = new CurrentTBDatabaseTarget();
            bool result = false;
            document.RunCommand(() =>
            {
                result = mode == "extract" ? manager.Extract()
                    : mode == "synchronize" ? manager.Synchronize()
                    : manager.Exchange();
            });

            foreach (string message in manager.Logger.Messages)
            {
                Console.WriteLine(message);
            }

            document.Close();
            return result ? 0 : 1;
        }
    }
}
