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
        WrongApplication = 5
    }

    /// <summary>
    /// Defines different modes of how to access the 2D and 3D data of a ItemRevision
    /// </summary>
    public enum ExpandMode
    {
        Current, // always want the newest version
        AsSaved, // in the current CAD version
        Released, // in the latest released version
        asOpenedinCAD // in the version that a CAD structure refers to
    }

    /// <summary>
    /// Access Mode when using FormAttribute
    /// </summary>
    public enum FormAttributeMode
    {
        Output,
        Update
    }

    /// <summary>
    /// Different attribute types for "non-standard" attributes
    /// </summary>
    public enum UDATypes
    {
        PartAttribute = 0,
        InstanceAttribute = 1,
        OccurrenceAttribute = 2,
        ReferenceSetAttribute = 3
    }

    /// <summary>
    /// Direction in which an attribute is synchronized (from CAD to PDM vs. from PDM to CAD), 
    /// where CAD could also be the visualization from a viewer
    /// </summary>
    public enum UDAUpdateDirection
    {
        None,
        CadToPdm,
        PdmToCad,
        Both
    }

    /// <summary>
    /// Unit system used for parts, which are saved in different units
    /// </summary>
    public enum UnitSystem
    {
        Millimeter,
        Inches
    }
}
