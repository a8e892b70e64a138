/*
 * Describes one user-defined attribute that maps an NX title to an attribute name on the PDM
 * system, along with its value, type, category and UDAUpdateDirection. The public properties pass
 * straight through to private fields and private auto-properties, adding no checks or conversions.
 */
using System;

namespace TELDEVIA.PDM.DataStore
{
    public class UserDefindedAttributes
    {
        private string TitleInNX { get; set; }           //eindeutiger Title
        private string AttrValue { get; set; }           //Variablen Value nach technisch relevanere "Aufzählung" 
        private UDATypes attributTyp;                         //z.B. Text, boolean
        private string Categorie { get; set; }           //possible Categories in NX {Text,Boolean, Double, Integer,Time}
        private string NameOnPDMSystem { get; set; }     //z.B. in Aras bekommt Text- Attribut eine andere Bezeichnung, wird hier gesetzt
        private UDAUpdateDirection updateDirection;

        //2 Konstruktoren mit unterschiedlicher Signatur
        public UserDefindedAttributes(string title, string value, UDATypes typ, string nameOnPDMSystem, UDAUpdateDirection updateDirection)
        {
            this.TitleInNX = title;
            this.AttrValue = value;
            this.attributTyp = typ;
            this.NameOnPDMSystem = nameOnPDMSystem;
            this.updateDirection = updateDirection;
        }
        /// <summary>
        /// This overload leaves Value null. Neither constructor sets Category, which only the
        /// Category property assigns.
        /// </summary>
        public UserDefindedAttributes(string title,  UDATypes typ, string nameOnPDMSystem, UDAUpdateDirection updateDirection)
        {
            this.TitleInNX = title;
            this.attributTyp = typ;
            this.NameOnPDMSystem = nameOnPDMSystem;
            this.updateDirection = updateDirection;
        }
        /// <summary>
        /// All strings stay null, and the type and direction fields keep their default enum value.
        /// </summary>
        public UserDefindedAttributes( )
        {           
        }

        //Getter und Setter von Attribueten in C#
        public UDATypes AttributeType {
            // The type is stored in a plain field, and the constructors and this property are the
            // only writers shown.
            get { return attributTyp; }
            set { attributTyp = value; }
                 }
        public UDAUpdateDirection   UDAUpdateDirection {
            get { return updateDirection; }
            set { updateDirection = value; }
        }

        public string Category
        {
            get { return this.Categorie; }
            set { Categorie = value; }
        }
        public string Title
        {
            get { return this.TitleInNX; }
            set { TitleInNX = value; }
        }
        public string Value
        {
            get { return this.AttrValue; }
            set { AttrValue = value; }
        }
        public string NameOnPDM
        {
            get { return this.NameOnPDMSystem; }
            set { NameOnPDMSystem = value; }
        }
    }
}
