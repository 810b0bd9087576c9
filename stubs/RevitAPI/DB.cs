// Stand-in for the Revit API (Autodesk.Revit.DB): a document with its units, loaded families and transactions,
// only the members the add-in uses. Not the real RevitAPI.dll.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ElementSet { }

    public class ElementId
    {
        public ElementId(long value) { Value = value; }
        public long Value { get; }
        public override bool Equals(object obj) => obj is ElementId other && other.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
    }

    public class Element
    {
        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; }
        public string Name { get; internal set; }
    }

    public class ElementType : Element { }

    public class FamilySymbol : ElementType
    {
        public bool IsActive { get; private set; }
        public void Activate() { Document.CheckModifiable(); IsActive = true; }
    }

    public class Family : Element
    {
        internal readonly HashSet<ElementId> SymbolIds = new HashSet<ElementId>();
        public ISet<ElementId> GetFamilySymbolIds() => new HashSet<ElementId>(SymbolIds);
    }

    public class Document
    {
        private readonly List<Element> _elements = new List<Element>();
        private Units _units = new Units();

        public Document(string title) { }
        internal bool IsModifiable { get; set; }
        internal IEnumerable<Element> Elements => _elements;

        public Units GetUnits() => _units.Copy();
        public void SetUnits(Units units) { CheckModifiable(); _units = units.Copy(); }
        public Element GetElement(ElementId id) => _elements.FirstOrDefault(e => e.Id.Equals(id));

        /// <summary>Loads the .rfa named by the path (one type named after the file); false when that family is already loaded.</summary>
        public bool LoadFamily(string filename, out Family family)
        {
            CheckModifiable();
            family = null;
            if (!File.Exists(filename)) throw new FileNotFoundException("Arquivo de família não encontrado.", filename);
            string name = Path.GetFileNameWithoutExtension(filename);
            if (_elements.OfType<Family>().Any(f => f.Name == name)) return false;
            family = Add(new Family { Name = name });
            family.SymbolIds.Add(Add(new FamilySymbol { Name = name }).Id);
            return true;
        }

        internal void CheckModifiable()
        {
            if (!IsModifiable) throw new InvalidOperationException("Modification of the document is forbidden outside a transaction.");
        }

        private T Add<T>(T element) where T : Element
        {
            element.Document = this;
            element.Id = new ElementId(_elements.Count + 1);
            _elements.Add(element);
            return element;
        }
    }

    public enum TransactionStatus { Uninitialized, Started, Committed, RolledBack }

    public class Transaction : IDisposable
    {
        private readonly Document _document;
        /// <summary>
        /// This stub does not keep the name, while Revit's Transaction keeps it (GetName) as the
        /// undo label.
        /// </summary>
        public Transaction(Document document, string name) { _document = document; }
        public TransactionStatus Status { get; private set; }

        /// <summary>
        /// Start sets the document modifiable without checking whether this transaction is already
        /// started or another one is open; Revit throws in both cases.
        /// </summary>
        public TransactionStatus Start() { _document.IsModifiable = true; return Status = TransactionStatus.Started; }
        /// <summary>
        /// Commit works from any status in this stub, whereas Revit throws when the transaction was
        /// never started.
        /// </summary>
        public TransactionStatus Commit() { _document.IsModifiable = false; return Status = TransactionStatus.Committed; }
        public void Dispose() { if (Status == TransactionStatus.Started) { _document.IsModifiable = false; Status = TransactionStatus.RolledBack; } }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _elements;
        public FilteredElementCollector(Document document) { _elements = document.Elements; }
        public FilteredElementCollector OfClass(Type type) { _elements = _elements.Where(type.IsInstanceOfType); return this; }
        public IEnumerator<Element> GetEnumerator() => _elements.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ForgeTypeId
    {
        public ForgeTypeId(string typeId) { TypeId = typeId; }
        public string TypeId { get; }
        public override bool Equals(object obj) => obj is ForgeTypeId other && other.TypeId == TypeId;
        public override int GetHashCode() => TypeId.GetHashCode();
        public override string ToString() => TypeId;
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Length => new ForgeTypeId("autodesk.spec.aec:length");
        public static ForgeTypeId Area => new ForgeTypeId("autodesk.spec.aec:area");
        public static ForgeTypeId Volume => new ForgeTypeId("autodesk.spec.aec:volume");
        public static ForgeTypeId Mass => new ForgeTypeId("autodesk.spec.aec.structural:mass");
        public static ForgeTypeId HvacTemperature => new ForgeTypeId("autodesk.spec.aec.hvac:temperature");
        public static ForgeTypeId PipingTemperature => new ForgeTypeId("autodesk.spec.aec.piping:temperature");
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId FeetFractionalInches => new ForgeTypeId("autodesk.unit.unit:feetFractionalInches");
        public static ForgeTypeId Meters => new ForgeTypeId("autodesk.unit.unit:meters");
        public static ForgeTypeId SquareMeters => new ForgeTypeId("autodesk.unit.unit:squareMeters");
        public static ForgeTypeId CubicMeters => new ForgeTypeId("autodesk.unit.unit:cubicMeters");
        public static ForgeTypeId Kilograms => new ForgeTypeId("autodesk.unit.unit:kilograms");
        public static ForgeTypeId Celsius => new ForgeTypeId("autodesk.unit.unit:celsius");
    }

    public class FormatOptions
    {
        private readonly ForgeTypeId _unitTypeId;
        public FormatOptions(ForgeTypeId unitTypeId) { _unitTypeId = unitTypeId; }
        public ForgeTypeId GetUnitTypeId() => _unitTypeId;
    }

    /// <summary>A spec not set yet reads as this stand-in's imperial default (feet and fractional inches).</summary>
    public class Units
    {
        private readonly Dictionary<ForgeTypeId, FormatOptions> _options = new Dictionary<ForgeTypeId, FormatOptions>();
        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId)
            => _options.TryGetValue(specTypeId, out var options) ? options : new FormatOptions(UnitTypeId.FeetFractionalInches);
        public void SetFormatOptions(ForgeTypeId specTypeId, FormatOptions options) => _options[specTypeId] = options;
        internal Units Copy()
        {
            var copy = new Units();
            foreach (var pair in _options) copy._options[pair.Key] = pair.Value;
            return copy;
        }
    }
}
