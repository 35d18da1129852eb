// Stand-in for the outside namespace Autodesk.Map.IM.Forms.
using System;
using System.Collections.Generic;
using Autodesk.Map.IM.Data;
using Autodesk.Map.IM.Exception;
using Autodesk.Map.IM.FeatureRules;

namespace Autodesk.Map.IM.Forms
{
    public class Application
    {
        public static Autodesk.Map.IM.Forms.Application Active { get { throw new NotSupportedException(); } }

        public DocumentCollection Documents { get { throw new NotSupportedException(); } }

        public void ShowErrorMessage(System.Exception exception, string caption, string message)
        {
            throw new NotSupportedException();
        }
    }

    public class Document
    {
        public TBConnection Connection { get { throw new NotSupportedException(); } }
    }

    public class DocumentCollection : IEnumerable<Document>
    {
        public Document Active { get { throw new NotSupportedException(); } }

        public IEnumerator<Document> GetEnumerator()
        {
            throw new NotSupportedException();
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
            throw new NotSupportedException();
        }
    }

    public static class Extensions
    {
        public static FeatureRulePlugInHandler GetFeatureRulesPlugInHandler(TBConnection connection)
        {
            throw new NotSupportedException();
        }

        public static bool HandleException(System.Exception exception, Document document, string title, Func<System.Exception, CanHandleExceptionResult, Response, string, bool> customHandler)
        {
            throw new NotSupportedException();
        }
    }
}
