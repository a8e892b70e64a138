/*
 * Holds the outcome of one PDM operation: status, items, relations split by kind, PDM messages,
 * dialogs, and OBIDs of items and relations to delete. RootItems, RootPartItems and their first
 * elements are filtered from Items on every read, so they follow the current list and rescan it on
 * each access. Each list property starts as an empty list, but its setter stores whatever value it
 * is given.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.XPath;

namespace TELDEVIA.PDM.DataStore
{
    public class Response
    {            
        public string FilesToDelete;
        public enum PDMResponseStatus
        {
            Succeeded,
            Warning,
            Failed
        };

        public PDMResponseStatus Status
        {
            get;
            set;
        }
        

        public Item FirstRootItem
        {
            get
            {
                // Find with a predicate that is always true returns the first root item, or null
                // when there is none; FirstRootPartItem works the same way.
                return RootItems.Find(itm => true);
            }
        }
        /// <summary>
        /// filtered list of root items
        /// </summary>
        public List<Item> RootItems
        {
            get
            {
                return Items.FindAll(delegate (Item itm) {
                    // A root is an item without a parent that is a CAD document. RootPartItems
                    // takes parentless items that are not CAD documents, so each parentless item
                    // lands in exactly one of the two lists.
                    return (!itm.HasParent && itm.IsCADDocument());
                });                
            }
        }

        public Item FirstRootPartItem
        {
            get
            {
                return RootPartItems.Find(itm => true);
            }
        }
        /// <summary>
        /// filtered list of root part items
        /// </summary>
        public List<Item> RootPartItems
        {
            get
            {
                return Items.FindAll(delegate (Item itm) {
                    return (!itm.HasParent && !itm.IsCADDocument());
                });
            }
        }

        private List<Item> items                              =   new List<Item>();
        /// <summary>
        /// list of all items without any filter
        /// </summary>
        public List<Item> Items
        {
            set { items = value; }
            get { return items; }
        }

        private List<PdmMessage> pdmMessages                   =   new List<PdmMessage>();
        public List<PdmMessage> PdmMessages
        {
            get { return pdmMessages; }
            set { pdmMessages = value; }
        }

        private List<Dialog> dialogs = new List<Dialog>();
        public List<Dialog> Dialogs
        {
            get { return dialogs; }
            set { dialogs = value; }
        }

        private List<Relation> relations =   new List<Relation>();
        public List<Relation> Relations
        {
            set { relations = value; }
            get { return relations; }
        }

        private List<Relation> wavelinkrelations = new List<Relation>();
        public List<Relation> WaveLinkRelations
        {
            set { wavelinkrelations = value; }
            get { return wavelinkrelations; }
        }
        private List<Relation> partrelations = new List<Relation>();
        public List<Relation> PartRelations
        {
            set { partrelations = value; }
            get { return partrelations; }
        }
        private List<Relation> partbomrelations = new List<Relation>();
        public List<Relation> PartBomRelations
        {
            set { partbomrelations = value; }
            get { return partbomrelations; }
        }
        private List<Relation> familyrelations = new List<Relation>();
        public List<Relation> FamilyRelations
        {
            set { familyrelations = value; }
            get { return familyrelations; }
        }

        private List<string> relationObidsToDelete = new List<string>();
        public List<string> RelationObidsToDelete
        {
            set { relationObidsToDelete= value; }
            get { return relationObidsToDelete; }
        }
        private List<string> itemObidsToDelete = new List<string>();
        public List<string> ItemObidsToDelete
        {
            set { itemObidsToDelete = value; }
            get { return itemObidsToDelete; }
        }

        public string GetPDMMessagesAsString()
        {
            StringBuilder sb = new StringBuilder();
            // Each message becomes one line. Errors get " (error)", warnings get " (warning)" and
            // information gets no suffix. Example: Warning "Locked" then Error "Failed" gives
            // "Locked (warning)" and "Failed (error)" on separate lines; an empty list gives an
            // empty string.
            foreach (PdmMessage pm in PdmMessages)
            {
                string msg = pm.Content;
                if (pm.Type == PdmMessage.PdmMessageType.Error)
                {
                    msg += " (error)";
                }
                else if (pm.Type == PdmMessage.PdmMessageType.Warning)
                {
                    msg += " (warning)";
                }
                sb.AppendLine(msg);
            }
            return sb.ToString();
        }


        /// <summary>
        /// Function reads and writes this same public field, so both names always show one value.
        /// </summary>
        public string function;
        public string Function
        {
            set { function = value; }
            get { return function; }
        }

        public Dictionary<string, IPdmObj> NewPdmObjects { get; set; } = new Dictionary<string, IPdmObj>();
        public Dictionary<string, IPdmRel> NewPdmRelations { get; set; } = new Dictionary<string, IPdmRel>();
    };
    
}
