// Stand-in for the outside namespace Autodesk.Map.IM.Forms.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Autodesk.Map.IM.CommandRegistry.API;
using Autodesk.Map.IM.Data;
using Autodesk.Map.IM.Data.Provider;
using Autodesk.Map.IM.Exception;
using Autodesk.Map.IM.FeatureRules;
using Autodesk.Map.IM.Sys;

// The host's own setup (open a document, load plug-ins, run a command) is internal; the tests and
// the start do the host's part.
[assembly: InternalsVisibleTo("AddData.Tests")]
[assembly: InternalsVisibleTo("Example")]

namespace Autodesk.Map.IM.Forms
{
    public class Application
    {
        private static Application active;

        private readonly DocumentCollection documents = new DocumentCollection();

        private Application()
        {
        }

        // Null until the host has opened its first document.
        public static Autodesk.Map.IM.Forms.Application Active { get { return active; } }

        public DocumentCollection Documents { get { return this.documents; } }

        public void ShowErrorMessage(System.Exception exception, string caption, string message)
        {
            Console.Error.WriteLine("{0}: {1}", caption ?? "Error", message ?? exception?.Message);
        }

        // The host opens an industry-model SQLite file as a document and makes it the active one.
        internal static Document OpenDocument(string filePath)
        {
            if (active == null)
            {
                active = new Application();
            }

            var document = new Document(OpenDatabase(filePath));
            document.PlugIns.Add(new Autodesk.Map.IM.TopologyExplorer.Logical.DocumentPlugIn());
            active.documents.Add(document);
            return document;
        }

        // The host opens an industry-model SQLite file as a database connection.
        internal static TBConnection OpenDatabase(string filePath)
        {
            var identifier = ConnectionIdentifier.Create("SQLite");
            identifier.FullConnectionString = string.Format("Data Source={0};Version=3", filePath);
            var connection = new TBConnection(identifier, false, LocalSysConnectionManager.Instance.LocalSysConnection);
            connection.Open();
            return connection;
        }
    }

    public class Document
    {
        private readonly TBConnection connection;

        internal Document(TBConnection connection)
        {
            this.connection = connection;
            this.Rules = new RuleEngine();
            this.PlugIns = new List<DocumentPlugIn>();
            this.MapCommands = new List<DocumentMapCommands>();
        }

        public TBConnection Connection { get { return this.connection; } }

        // The feature rules the host attached to this document.
        internal RuleEngine Rules { get; private set; }

        internal List<DocumentPlugIn> PlugIns { get; private set; }

        internal List<DocumentMapCommands> MapCommands { get; private set; }

        // The host loads a plug-in assembly into the document: each DocumentPlugIn is created and
        // loaded, and each DocumentMapCommands class is created for the document.
        internal void LoadPlugIns(Assembly assembly)
        {
            foreach (Type type in assembly.GetTypes().Where(t => !t.IsAbstract && t.IsPublic))
            {
                if (typeof(DocumentPlugIn).IsAssignableFrom(type))
                {
                    var plugIn = (DocumentPlugIn)Activator.CreateInstance(type);
                    this.PlugIns.Add(plugIn);
                    plugIn.OnLoad(this, EventArgs.Empty);
                }
                else if (typeof(DocumentMapCommands).IsAssignableFrom(type))
                {
                    this.MapCommands.Add((DocumentMapCommands)Activator.CreateInstance(type, this));
                }
            }
        }

        // Runs a command of the document's loaded command class, as the host does when the user
        // starts it.
        internal void RunCommand(Action command)
        {
            this.MapCommands.First().Run(command);
        }

        // The host closes the document: its connection closes and it leaves the document list.
        internal void Close()
        {
            this.connection.Close();
            Application.Active.Documents.Remove(this);
        }
    }

    public class DocumentCollection : IEnumerable<Document>
    {
        private readonly List<Document> documents = new List<Document>();

        // The document opened last is the active one.
        public Document Active { get { return this.documents.LastOrDefault(); } }

        internal void Add(Document document)
        {
            this.documents.Add(document);
        }

        internal void Remove(Document document)
        {
            this.documents.Remove(document);
        }

        public IEnumerator<Document> GetEnumerator()
        {
            return this.documents.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class DocumentPlugIn
    {
        public DocumentPlugIn()
        {
        }

        public virtual void OnLoad(object sender, EventArgs e)
        {
        }
    }

    public static class Extensions
    {
        // The rule engine of the open document whose connection this is; null when no document
        // holds it.
        public static FeatureRulePlugInHandler GetFeatureRulesPlugInHandler(TBConnection connection)
        {
            Application application = Application.Active;
            Document document = application == null ? null : application.Documents.FirstOrDefault(d => d.Connection == connection);
            return document == null ? null : new FeatureRulePlugInHandler(document.Rules);
        }

        // The shared handler knows no exception types of its own: it hands each one to the custom
        // handler, with the exception's fixed response when it has one, and returns its answer.
        public static bool HandleException(System.Exception exception, Document document, string title, Func<System.Exception, CanHandleExceptionResult, Response, string, bool> customHandler)
        {
            if (customHandler == null)
            {
                return false;
            }

            IndustryModelException modelException = exception as IndustryModelException;
            Response response = (modelException == null ? null : modelException.Response) ?? Response.Cancel;
            return customHandler(exception, CanHandleExceptionResult.NotHandled, response, title);
        }
    }
}
