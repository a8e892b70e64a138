/*
 * Extends IPdmNode with left and right relation lists that are added and removed one relation at a
 * time, queried by relation class and ExpandMode as lists or keyed dictionaries, and walked to
 * child items. It also exposes file names, an item number and read-only links to a corresponding
 * part and CAD document.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace TELDEVIA.PDM.DataStore
{
    public interface IPdmObj : IPdmNode
    {
        void AddRightRelation(IPdmRel rightPdmRelation);
        void RemoveRightRelation(IPdmRel rightPdmRelation);
        void AddLeftRelation(IPdmRel leftPdmRelation);
        void RemoveLeftRelation(IPdmRel leftPdmRelation);
        void DeleteLeftAndRightRelations();
        /// <summary>
        /// The default asOpenedinCAD has the same value as NONE, ConfiguredRevision,
        /// ConstObjectsOnly and ExpandAttributesOnly, so passing any of these gives the same call.
        /// </summary>
        List<IPdmRel> GetRightRelations(string relationClass, ExpandMode expandMode = ExpandMode.asOpenedinCAD, bool retrieveLoadedRelationIfNotUnique = false);
        Dictionary<string, IPdmRel> GetRightRelationsDict(string relationClass, ExpandMode expandMode = ExpandMode.asOpenedinCAD, bool retrieveLoadedRelationIfNotUnique = false);
        List<IPdmRel> GetLeftRelations(string relationClass, ExpandMode expandMode = ExpandMode.asOpenedinCAD, bool retrieveLoadedRelationIfNotUnique = false);
        Dictionary<string, IPdmRel> GetLeftRelationsDict(string relationClass, ExpandMode expandMode = ExpandMode.asOpenedinCAD, bool retrieveLoadedRelationIfNotUnique = false);
        /// <summary>
        /// Child items come back keyed by string, for a single relation class.
        /// </summary>
        Dictionary<string, IPdmObj> GetAllChildItems(string relationClass);
        void RemoveChildStructure();
        IPdmRel FindRightRelation(IPdmObj ChildObj, string relationType);
        IPdmObj CorrespondingPart { get; }
        IPdmObj CorrespondingCadDocument { get; }
        XElement ToXml(string elementName = "o");
        string ToString(bool includeRelations = false);
        string Filename { get; }
        string BaseFilename { get; }
        string ItemNumber { get; }
        string ExternalFilename { get; }
        string ImportedFilename { get; }
        bool IsAssembly();
        bool BelongsToExternalAuthoringTool();
        bool HasExternalFile();
    }
}
