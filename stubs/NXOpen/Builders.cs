// Stand-in for the Siemens NX host API (namespace NXOpen): builders, importers, plotting, units, materials and bodies.
// The stand-in session models no geometry: parts have no bodies, drawing sheets or materials.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NXOpen
{
    public class Builder
    {
        internal readonly ErrorList errors = new ErrorList();

        internal Builder() { }

        public virtual NXObject Commit() => null;
        /// <summary>
        /// Does nothing in this stub, so the builder stays usable; in NX, Destroy frees the
        /// builder.
        /// </summary>
        public void Destroy() { }
        public ErrorList GetErrorList() => errors;
    }

    public class ErrorList
    {
        internal readonly List<string> descriptions = new List<string>();

        internal ErrorList() { }

        public int Length => descriptions.Count;
        public ErrorInfo GetErrorInfo(int index) => new ErrorInfo(descriptions[index]);
    }

    public class ErrorInfo
    {
        internal ErrorInfo(string description)
        {
            Description = description;
        }

        public string Description { get; }
    }

    public class BaseImporter : Builder
    {
        public enum Mode { NativeFileSystem }

        internal BaseImporter() { }

        public string OutputFile { get; set; }
        public string InputFile { get; set; }
        public bool FileOpenFlag { get; set; }
        public bool ProcessHoldFlag { get; set; }
        public StepObjectTypes ObjectTypes { get; } = new StepObjectTypes();
        public bool SimplifyGeometry { get; set; }

        public void SetMode(Mode mode) { }

        // Writes a new part file for the imported data (without geometry in this session).
        public override NXObject Commit()
        {
            if (!File.Exists(InputFile))
                throw new NXException("File not found: " + InputFile);
            // The part is created empty: ObjectTypes, SimplifyGeometry and ProcessHoldFlag are
            // ignored, whereas NX translates the STEP file's geometry into the new part.
            Part part = Session.GetSession().Parts.Create(OutputFile, BasePart.Units.Millimeters, false);
            part.Save(BasePart.SaveComponents.False, FileOpenFlag ? BasePart.CloseAfterSave.False : BasePart.CloseAfterSave.True);
            return part;
        }
    }

    public class Step242Importer : BaseImporter
    {
        public enum ImportToOption { NewPart }

        internal Step242Importer() { }

        public ImportToOption ImportTo { get; set; }
    }

    public class Step214Importer : BaseImporter
    {
        public enum ImportToOption { NewPart }

        internal Step214Importer() { }

        public ImportToOption ImportTo { get; set; }
    }

    public class Step203Importer : BaseImporter
    {
        public enum ImportToOption { NewPart }

        internal Step203Importer() { }

        public ImportToOption ImportTo { get; set; }
    }

    public class StepObjectTypes
    {
        internal StepObjectTypes() { }

        public bool Curves { get; set; }
        public bool Surfaces { get; set; }
        public bool Solids { get; set; }
        public bool ProductData { get; set; }
        public bool PmiData { get; set; }
    }

    public class DexManager
    {
        internal DexManager() { }

        public Step242Importer CreateStep242Importer() => new Step242Importer();
        public Step214Importer CreateStep214Importer() => new Step214Importer();
        public Step203Importer CreateStep203Importer() => new Step203Importer();
    }

    public class PlotManager
    {
        private readonly Part part;

        internal PlotManager(Part part)
        {
            this.part = part;
        }

        public PrintPDFBuilder CreatePrintPdfbuilder() => new PrintPDFBuilder(part);
    }

    public class PlotSourceBuilder
    {
        internal NXObject[] sheets = new NXObject[0];

        internal PlotSourceBuilder() { }

        public void SetSheets(NXObject[] sheets) => this.sheets = sheets;
    }

    public class PrintPDFBuilder : Builder
    {
        public enum RelationOption { LettersPolicy }
        public enum ActionOption { RegenerateOverwrite }
        public enum Color { BlackOnWhite }
        public enum SizeOption { Fixed }
        public enum UnitsOption { Metric }
        public enum ImageResolutionOption { Medium }

        private readonly Part part;

        internal PrintPDFBuilder(Part part)
        {
            this.part = part;
        }

        public RelationOption Relation { get; set; }
        public string DatasetType { get; set; }
        public string NamedReferenceType { get; set; }
        public ActionOption Action { get; set; }
        public double Scale { get; set; }
        public Color Colors { get; set; }
        public SizeOption Size { get; set; }
        public UnitsOption Units { get; set; }
        public bool RasterImages { get; set; }
        public ImageResolutionOption ImageResolution { get; set; }
        public PlotSourceBuilder SourceBuilder { get; } = new PlotSourceBuilder();
        public string Filename { get; set; }

        public override NXObject Commit()
        {
            // Writes a short text file naming the sheet count instead of rendering the sheets as
            // NX does; Scale, Colors, Size, Units and the image settings are ignored.
            File.WriteAllText(Filename, "%PDF-1.4\n% " + part.Leaf + ": " + SourceBuilder.sheets.Length + " sheet(s)\n%%EOF\n");
            return null;
        }
    }

    public interface IBody
    {
    }

    public class Body : NXObject, IBody
    {
        internal Body(BasePart owner) : base(owner) { }
    }

    public class BodyCollection : IEnumerable
    {
        internal readonly List<Body> bodies = new List<Body>();

        internal BodyCollection() { }

        public IEnumerator GetEnumerator() => new ObjectEnumerator(bodies.ToList());
    }

    public class DrawingSheet : NXObject
    {
        internal DrawingSheet(BasePart owner) : base(owner) { }
    }

    public class DrawingSheetCollection : IEnumerable
    {
        internal readonly List<DrawingSheet> sheets = new List<DrawingSheet>();

        internal DrawingSheetCollection() { }

        public IEnumerator GetEnumerator() => new ObjectEnumerator(sheets.ToList());
        public DrawingSheet[] ToArray() => sheets.ToArray();
    }

    public class Material : NXObject
    {
        internal Material(BasePart owner, string name) : base(owner, name) { }
    }

    public class PhysicalMaterial : Material
    {
        internal PhysicalMaterial(BasePart owner, string name) : base(owner, name) { }
    }

    public class PhysicalMaterialCollection
    {
        internal readonly List<PhysicalMaterial> materials = new List<PhysicalMaterial>();

        internal PhysicalMaterialCollection() { }

        public PhysicalMaterial[] ToArray() => materials.ToArray();
    }

    public class MaterialManager
    {
        internal MaterialManager() { }

        public PhysicalMaterialCollection PhysicalMaterials { get; } = new PhysicalMaterialCollection();
    }

    public class MeasureManager
    {
        internal MeasureManager() { }

        /// <summary>
        /// massUnits, accuracy and the bodies are all ignored in this stub, whereas NX measures the
        /// given bodies.
        /// </summary>
        public MeasureBodies NewMassProperties(Unit[] massUnits, double accuracy, IBody[] objects) => new MeasureBodies();
    }

    // Mass properties of bodies without geometry: all zero, in the millimetre part's units.
    public class MeasureBodies
    {
        public enum AnalysisUnit { GramMillimeter, KilogramMillimeter, PoundFoot, PoundInch, GramCentimeter }

        internal MeasureBodies() { }

        public AnalysisUnit InformationUnit => AnalysisUnit.KilogramMillimeter;
        public double Weight => 0;
        public double Volume => 0;
        public double Area => 0;
        public Point3d Centroid => new Point3d();
    }

    public class Unit : NXObject
    {
        internal Unit(BasePart owner, string name) : base(owner, name) { }
    }

    public class UnitCollection
    {
        private static readonly Dictionary<string, string> baseUnits = new Dictionary<string, string>
        {
            { "Length", "MilliMeter" }, { "Area", "SquareMilliMeter" }, { "Volume", "CubicMilliMeter" }, { "Mass", "Kilogram" }
        };
        private readonly BasePart part;
        private readonly Dictionary<string, Unit> units = new Dictionary<string, Unit>();

        internal UnitCollection(BasePart part)
        {
            this.part = part;
        }

        public Unit GetBase(string measureType)
        {
            if (!baseUnits.ContainsKey(measureType))
                return null;
            if (!units.ContainsKey(measureType))
                units[measureType] = new Unit(part, baseUnits[measureType]);
            return units[measureType];
        }

        public string[] GetMeasureTypes(string measure) => baseUnits.Keys.Where(k => k == measure).ToArray();
    }
}
