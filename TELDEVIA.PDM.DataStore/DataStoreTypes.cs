using System.Linq;

namespace TELDEVIA.PDM.DataStore
{
    /// <summary>
    /// Status of the downloaded dataset (e.g. 3D part file)
    /// </summary>
    public enum DownloadStatus
    {
        NotDownloaded = 0,
        Download = 1,
        DownloadNotPossible = 2,
        DownloadAfterUserDecision = 3,
        Downloaded = 4,
        WrongApplication = 5,
        /// <summary>
        /// These members follow WrongApplication without explicit values, so they take 6 to 10 in
        /// declaration order.
        /// </summary>
        LOADED, WSOUTDATED, NXDATAMISSING, FAILED, WSAHEAD
    }

    /// <summary>
    /// Defines different modes of how to access the 2D and 3D data of a ItemRevision
    /// </summary>
    public enum ExpandMode
    {
        Current, // always want the newest version
        AsSaved, // in the current CAD version
        Released, // in the latest released version
        asOpenedinCAD, // in the version that a CAD structure refers to
        /// <summary>
        /// Aliases share the value of their target and compare equal to it. ToString of a value
        /// with several names is not guaranteed to give one particular name.
        /// </summary>
        DYNAMIC = Current, STATIC = AsSaved, RELEASED = Released, NONE = asOpenedinCAD,
        ConfiguredRevision = asOpenedinCAD, ConstObjectsOnly = asOpenedinCAD, ExpandAttributesOnly = asOpenedinCAD
    }

    /// <summary>
    /// Access Mode when using FormAttribute
    /// </summary>
    public enum FormAttributeMode
    {
        Output,
        Update,
        /// <summary>
        /// ReadOnly is the same value as Output, so the two cannot be told apart at run time.
        /// </summary>
        ReadOnly = Output
    }

    /// <summary>
    /// Different attribute types for "non-standard" attributes
    /// </summary>
    public enum UDATypes
    {
        PartAttribute = 0,
        InstanceAttribute = 1,
        OccurrenceAttribute = 2,
        ReferenceSetAttribute = 3,
        /// <summary>
        /// The UDF names are aliases with the same values 0 to 2 as the attribute kinds above.
        /// </summary>
        UDF_NX = PartAttribute, UDF_NXINST = InstanceAttribute, UDF_NXOCC = OccurrenceAttribute
    }

    /// <summary>
    /// Direction in which an attribute is synchronized (from CAD to PDM vs. from PDM to CAD), 
    /// where CAD could also be the visualization from a viewer
    /// </summary>
    public enum UDAUpdateDirection
    {
        /// <summary>
        /// None (0) and NoSetting (4) are distinct values.
        /// </summary>
        None,
        CadToPdm,
        PdmToCad,
        Both,
        NoSetting
    }

    /// <summary>
    /// Unit system used for parts, which are saved in different units
    /// </summary>
    public enum UnitSystem
    {
        Millimeter,
        Inches,
        /// <summary>
        /// Metric and Millimeters equal Millimeter, and Imperial equals Inches.
        /// </summary>
        Metric = Millimeter, Imperial = Inches, Millimeters = Millimeter
    }
}
