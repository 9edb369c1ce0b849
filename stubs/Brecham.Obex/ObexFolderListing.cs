// Stand-in for Brecham.Obex (namespace Brecham.Obex.Objects), which cannot be had here: a
// folder listing and its items, with only the members this library calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Brecham.Obex.Objects
{
    /// <summary>
    /// The folder-listing XML's folder and file elements, in the order the device sent them.
    /// </summary>
    public class ObexFolderListing
    {
        internal ObexFolderListing(byte[] xml)
        {
            XmlReaderSettings settings = new XmlReaderSettings() { DtdProcessing = DtdProcessing.Ignore };
            XElement root = XDocument.Load(XmlReader.Create(new MemoryStream(xml), settings)).Root;
            Folders = root.Elements("folder").Select(e => new ObexFolderItem((string)e.Attribute("name"))).ToList();
            Files = root.Elements("file").Select(e => new ObexFileItem((string)e.Attribute("name"))).ToList();
        }

        public IList<ObexFolderItem> Folders { get; private set; }

        public IList<ObexFileItem> Files { get; private set; }
    }

    public class ObexFolderItem
    {
        internal ObexFolderItem(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>
    /// Files sort by Name, ordinal.
    /// </summary>
    public class ObexFileItem : IComparable<ObexFileItem>
    {
        internal ObexFileItem(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public int CompareTo(ObexFileItem other)
        {
            return string.CompareOrdinal(Name, other.Name);
        }
    }
}
