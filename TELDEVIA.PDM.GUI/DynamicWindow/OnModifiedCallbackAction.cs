/*
 * Declares a callback signature taking a window and routed event arguments.
 */
using System.Windows;

namespace TELDEVIA.PDM.GUI.DynamicWindow {
	public delegate void OnModifiedCallbackAction(Window sender, RoutedEventArgs e);
}
