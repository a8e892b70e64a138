/*
 * A named, typed validation rule that holds its conditions and any extra values as strings.
 */
using System;
using System.Collections.Generic;

namespace TELDEVIA.PDM.DataStore
{
    public class ValidationRule
    {
        /// <summary>
        /// Starts as an empty list, but the setter stores any list it is given, including null.
        /// </summary>
        List<ValidationCondition> conditions = new List<ValidationCondition>();

        public List<ValidationCondition> Conditions
        {
            get { return conditions; }
            set { conditions = value; }
        }

        public string Name
        {
            get; set;
        }

        public string Type
        {
            get; set;
        }

        public string AdditionalValues
        {
            get; set;
        }


    }
}
