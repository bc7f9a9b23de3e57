// A stand-in for Revit's API (RevitAPI.dll): the application, a project document with its
// elements, families and their types, and transactions. Loading a family adds a Family named after
// the file with one FamilySymbol; the family file itself is not read.

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        internal Application(string versionNumber) { VersionNumber = versionNumber; }

        public string VersionNumber { get; }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class RevitAPIEventArgs : EventArgs { }
}

namespace Autodesk.Revit.DB
{
    public class ElementSet { }

    public class ElementId { }

    public class Element
    {
        internal readonly ElementId Id = new ElementId();

        public string Name { get; internal set; }
    }

    public class Family : Element
    {
        internal readonly HashSet<ElementId> Symbols = new HashSet<ElementId>();

        public ISet<ElementId> GetFamilySymbolIds() { return new HashSet<ElementId>(Symbols); }
    }

    public class FamilySymbol : Element
    {
        public bool IsActive { get; private set; }

        public void Activate() { IsActive = true; }
    }

    public class Document
    {
        internal readonly Dictionary<ElementId, Element> Elements = new Dictionary<ElementId, Element>();

        internal Document(bool isFamilyDocument) { IsFamilyDocument = isFamilyDocument; }

        public bool IsFamilyDocument { get; }

        public Element GetElement(ElementId id)
        {
            Element element;
            return Elements.TryGetValue(id, out element) ? element : null;
        }

        /// <summary>
        /// A family whose name is already loaded gives false and no family, as Revit does.
        /// </summary>
        public bool LoadFamily(string filename, out Family family)
        {
            string name = Path.GetFileNameWithoutExtension(filename);
            family = null;
            if (Elements.Values.OfType<Family>().Any(item =>
                    string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase)))
                return false;

            family = new Family { Name = name };
            FamilySymbol symbol = new FamilySymbol { Name = name };
            family.Symbols.Add(symbol.Id);
            Elements.Add(family.Id, family);
            Elements.Add(symbol.Id, symbol);
            return true;
        }
    }

    /// <summary>
    /// Revit reads a file's version here; this stand-in can't read a family file, so Extract throws
    /// as Revit does for a file it can't read.
    /// </summary>
    public class BasicFileInfo : IDisposable
    {
        BasicFileInfo() { }

        public bool IsSavedInLaterVersion { get; }

        public string Format { get; }

        public static BasicFileInfo Extract(string file)
        {
            throw new Exceptions.InvalidOperationException("The file's information can't be read: " + file);
        }

        public void Dispose() { }
    }

    public enum TransactionStatus { Started, Committed }

    public class Transaction : IDisposable
    {
        public Transaction(Document document, string name) { }

        public TransactionStatus Start() { return TransactionStatus.Started; }

        public TransactionStatus Commit() { return TransactionStatus.Committed; }

        public void Dispose() { }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        IEnumerable<Element> elements;

        public FilteredElementCollector(Document document) { elements = document.Elements.Values; }

        public FilteredElementCollector OfClass(Type type)
        {
            elements = elements.Where(type.IsInstanceOfType).ToList();
            return this;
        }

        public IEnumerator<Element> GetEnumerator() { return elements.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
