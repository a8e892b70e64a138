/*
 * Data holder describing a button's label and default/cancel role.
 */
namespace TELDEVIA.PDM.GUI {
	public struct ButtonTemplate {
		public string Identifier;
		public bool? IsDefault;
		public bool? IsCancel;
	}
}
