/*
 * A message from the PDM system, holding its severity, its text and whether it has been added to
 * the result window. Response collects these and renders them as text in GetPDMMessagesAsString.
 */
using System;
using System.Linq;

namespace TELDEVIA.PDM.DataStore
{
    #region "Namespace int-comp"

    public class PdmMessage
    {
        /// <summary>
        /// Message from PDM/ECM system
        /// </summary>
        public PdmMessage(PdmMessageType t, string c)
        {
            Type    = t;
            Content = c;
            // Every new message starts as not added to the result window, and OperationState is
            // not set here, so it stays null until assigned.
            DisplayState = DisplayStateType.IsNotAddedToResultWindow;
        }

        #region PDOEnums
        public enum DisplayStateType
        {
            IsAddedToResultWindow,
            IsNotAddedToResultWindow
        }
        public enum PdmMessageType
        {
            Information,
            Warning,
            Error
        }
        #endregion

        #region PDO_Properties (auto)
        public PdmMessageType Type
        {
            get; set;
        }

        public string Content
        {
            get;set;
        }

        public string OperationState
        {
            get; set;
        }

        public DisplayStateType DisplayState
        {
            get; set;
        }
        #endregion



    }

    #endregion



}
