/*
 * Plain data for one named validation condition; BooleanValue is kept as text and never parsed.
 */
namespace TELDEVIA.PDM.DataStore
{
    public class ValidationCondition
    {
        public string Name
        {
            get; set;
        }

        public string DisplayName
        {
            get; set;
        }

        public string BooleanValue
        {
            get; set;
        }
    }
}
