/*
 * Holds one outcome row for display: item number, a severity from the nested enum, and description
 * text.
 */
namespace TELDEVIA.PDM.GUI
{
    public class Result
    {
        public enum ResultValue
        {
            OK,
            Error,
            Warning,
            Information
        }

        public string ItemNumber { get; set; }
        public ResultValue ResValue { get; set; }
        public string Description { get; set; }
    }
}
