// Stand-in for the Windows Runtime types that the toast code uses (Windows.Foundation,
// Windows.Foundation.Collections, Windows.Data.Xml.Dom), which exist only on Windows.
using System.Collections.Generic;
using System.Xml.Linq;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Foundation.Collections
{
    /// <summary>The inputs of a toast: input id to the value the user chose or typed.</summary>
    public sealed class ValueSet : Dictionary<string, object>
    {
    }
}

namespace Windows.Data.Xml.Dom
{
    public sealed class XmlDocument
    {
        private XDocument document = new XDocument();

        public void LoadXml(string xml)
        {
            document = XDocument.Parse(xml);
        }

        public string GetXml()
        {
            return document.ToString(SaveOptions.DisableFormatting);
        }

        internal XElement Root => document.Root;
    }
}
