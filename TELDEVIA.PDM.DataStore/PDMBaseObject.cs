/*
 * Holds the state shared by PDM items and relations: attribute dictionaries, origin, operation
 * message and server state. Attributes are read and written through one node, which is the PDM
 * node once one is attached and a private node until then, so reads switch to the PDM node as soon
 * as it is set. Properties such as OBID, Class and Generation are thin wrappers over
 * GetPdmAttribute and SetPdmAttribute. ServerState asks the PDM graph whether the OBID is still
 * known, and GetPdmKey uses that to hand out the OBID only for objects the server has sent.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using TELDEVIA.PDM.DataStore.CacheImpl;

namespace TELDEVIA.PDM.DataStore
{
    /// <summary>
    /// Base of Item and Relation: the attributes live in the corresponding PDM node.
    /// </summary>
    public abstract class PDMBaseObject
    {
        #region enums
        public enum OperationStateType
        {
            NONE, Create, Update, Skip, Error, ValidationError, SkipCADNotLocked, SkipCADAndPartNotLocked,
            /// <summary>
            /// NEWST is an alias of Create with the same value, so the two compare equal.
            /// </summary>
            SkipPartNotLocked, SkipEditNotAllowed, SkipChangesOnServerExist, RELATE, NEWST = Create
        }

        public enum ModifyStateType
        {
            /// <summary>
            /// UNMODIFIED is an alias of Unchanged with the same value.
            /// </summary>
            Unchanged, NEW, Modified, LocalCopyChanged, ChangedInCAD, ValidationError, FirstGeneration, UNMODIFIED = Unchanged
        }

        public enum ServerStateType
        {
            New, Existing, Deleted
        }

        /// <summary>
        /// Flags enum: an object known in both systems can carry PDM | CAD, value 3.
        /// </summary>
        [Flags]
        public enum BaseObjectOrigin
        {
            PDM = 1,
            CAD = 2
        }
        #endregion

        #region protected data members
        protected IPdmNode _correspondingPdmNode = null;
        protected BaseObjectOrigin _origin;
        /// <summary>
        /// Used only while _correspondingPdmNode is null; each instance creates its own, so copies
        /// never share it.
        /// </summary>
        private readonly IPdmNode _ownNode = new PdmNode();
        #endregion

        #region constructors
        protected PDMBaseObject()
        {
        }

        /// <summary>
        /// The PDM node reference is shared, so both objects then read and write the same
        /// dictionaries, while the own node's entries are copied into this object's own node.
        /// </summary>
        protected PDMBaseObject(PDMBaseObject other)
        {
            _correspondingPdmNode = other._correspondingPdmNode;
            _origin = other._origin;
            OperationMessage = other.OperationMessage;
            foreach (var attr in other._ownNode.PdmAttr)
            {
                _ownNode.PdmAttr[attr.Key] = attr.Value;
            }
            foreach (var attr in other._ownNode.PwbInfoAttr)
            {
                _ownNode.PwbInfoAttr[attr.Key] = attr.Value;
            }
        }

        protected abstract void FromXML(XElement o);
        #endregion

        #region public properties
        /// <summary>
        /// Node holding the attributes: the PDM node, or an own one as long as there is none
        /// </summary>
        private IPdmNode Node
        {
            get { return _correspondingPdmNode ?? _ownNode; }
        }

        public Dictionary<string, string> PDMAttributes
        {
            get { return Node.PdmAttr; }
        }

        public Dictionary<string, string> PwbInfo
        {
            get { return Node.PwbInfoAttr; }
        }

        public BaseObjectOrigin Origin
        {
            get { return _origin; }
        }

        public string OBID
        {
            get { return GetPdmAttribute("OBID"); }
        }

        public string Class
        {
            get { return GetPdmAttribute("Class"); }
            set { SetPdmAttribute("Class", value); }
        }

        /// <summary>
        /// Item type of the class, e.g. "/CAD" for "/CAD/Mechanical/Part"
        /// </summary>
        public string ItemType
        {
            get
            {
                string pdmClass = Class;
                // For "/CAD/Mechanical/Part" the next '/' is at index 4, giving "/CAD"; if no '/'
                // is found at index 2 or later, or the class has at most one character, the whole
                // class is returned.
                int secondClassMarkPos = pdmClass.Length > 1 ? pdmClass.IndexOf("/", 1) : -1;
                return secondClassMarkPos > 1 ? pdmClass.Substring(0, secondClassMarkPos) : pdmClass;
            }
        }

        public string Generation
        {
            get { return GetPdmAttribute("generation"); }
            set { SetPdmAttribute("generation", value); }
        }

        public string MajorRev
        {
            get { return GetPdmAttribute("major_rev"); }
        }

        public string KeyedName
        {
            // Falls back to OBID, and so to "" when neither attribute is set.
            get { return GetPdmAttribute("keyed_name", OBID); }
        }

        public string OperationMessage { get; set; }

        /// <summary>
        /// New until the server has sent the object, Deleted once it has left the graph again
        /// </summary>
        public ServerStateType ServerState
        {
            get
            {
                // No node, or a node built locally and not yet retrieved from PDM, counts as New
                // without asking the graph.
                if (_correspondingPdmNode == null || !_correspondingPdmNode.IsRetrievedFromPdm())
                {
                    return ServerStateType.New;
                }
                IPdmGraph graph = PdmGraphFactory.GetPdmGraph();
                // Relation nodes are looked up among the graph's relations, others among its
                // objects; a retrieved object whose OBID is no longer found counts as Deleted.
                bool inGraph = (_correspondingPdmNode is IPdmRel) ? graph.GetRelationFromKey(OBID) != null : graph.GetObjectFromKey(OBID) != null;
                return inGraph ? ServerStateType.Existing : ServerStateType.Deleted;
            }
        }
        #endregion

        #region public methods
        /// <summary>
        /// OBID of an object the server knows, else ""
        /// </summary>
        public string GetPdmKey()
        {
            // Goes through ServerState, so each call may query the PDM graph.
            return ServerState == ServerStateType.New ? "" : OBID;
        }

        public string GetPdmAttribute(string name, string defaultValue = "")
        {
            string value;
            // A missing attribute gives defaultValue; a stored null is returned as null.
            return PDMAttributes.TryGetValue(name, out value) ? value : defaultValue;
        }

        public void SetPdmAttribute(string name, string value)
        {
            PDMAttributes[name] = value;
        }

        public string GetPwbInfoAttribute(string name, string defaultValue = "")
        {
            string value;
            return PwbInfo.TryGetValue(name, out value) ? value : defaultValue;
        }

        /// <summary>
        /// Entry 'index' (from 1) of a multi-valued PwbInfo attribute "{v1}{v2}..."
        /// </summary>
        public string GetPwbInfoAttribute(string name, int index, string defaultValue)
        {
            string value = GetPwbInfoAttribute(name, null);
            if (value == null || !value.StartsWith("{") || !value.EndsWith("}"))
            {
                return defaultValue;
            }
            // For "{a}{b}{c}" the outer braces are cut off and "a}{b}{c" is split on "}{" into a,
            // b, c, so index 2 gives "b" and index 0 or 4 gives defaultValue; "{}" yields one
            // empty entry, and a value without both outer braces gives defaultValue.
            string[] values = value.Substring(1, value.Length - 2).Split(new string[] { "}{" }, StringSplitOptions.None);
            return (index >= 1 && index <= values.Length) ? values[index - 1] : defaultValue;
        }

        public void SetPwbInfoAttribute(string name, string value)
        {
            PwbInfo[name] = value;
        }
        #endregion
    }
}
