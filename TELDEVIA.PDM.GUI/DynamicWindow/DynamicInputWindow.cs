/*
 * Builds an input form whose fields come either from locally stored form settings or from a
 * server-supplied attribute list. Those fields are laid out in a two-column grid by
 * Common.LoadFormAttributesToGrid, and a row of buttons is built from ButtonTemplate values. Both
 * public constructors chain to private ones, so InitializeComponent runs before the Data and
 * Buttons panels are filled. Only default buttons are wired to OkButton. It can ask for
 * confirmation, reads control values back into the attributes, updates the dialog item, runs the
 * supplied CallAction and sets DialogResult. For server forms, UpdateCustomDialog is handed to the
 * grid loader as a callback; it fetches a refreshed attribute list from the server and rebuilds
 * the grid.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using TELDEVIA.PDM.DataStore;
using TELDEVIA.PDM.NXCoreConnector;

namespace TELDEVIA.PDM.GUI.DynamicWindow {
	/// <summary>
	/// Receives the window and the map from each form attribute to its control, so the action can
	/// read the entered values.
	/// </summary>
	public delegate void CallAction(Window sender, IDictionary<FormAttribute, FrameworkElement> dict);

	/// <summary>
	/// Interaction logic for DynamicInputWindow.xaml
	/// </summary>
	public partial class DynamicInputWindow : Window {
		/// <summary>
		/// When null, OkButton skips the action but still sets DialogResult.
		/// </summary>
		private CallAction OkAction;
		/// <summary>
		/// Set only by the server constructor; it decides whether OkButton asks for confirmation.
		/// </summary>
		private MenuEntry dynContextAction;
		private Item correspondingItem;
		private Item dialogItem;
		private string serverMethodOKAction;
		private string formName;
		public Item CorrespondingItem {
			get { return correspondingItem; }
			set { correspondingItem = value;
			}
		}

		public Item DialogItem {
			get { return dialogItem; }
			set { dialogItem = value;
			}
		}

		public string ServerMethodOKAction {
			get { return serverMethodOKAction; }
			set { serverMethodOKAction = value;
			}
		}

		public string FormName {
			get { return formName; }
			set { formName = value;
			}
		}

		#region Contructors
		/// <summary>
		/// Constructor used for window being loaded from file
		/// </summary>
		public DynamicInputWindow(IEnumerable<ButtonTemplate> buttons, string formName, CallAction okAction) : this(buttons, okAction) {
			try {
				var attributes = Settings.Instance.GetFormAttributes(formName);
				// A null formName throws here; the catch below shows the error, and the window
				// keeps its buttons but has no fields.
				if (formName.Equals("Login")) {
					// Prefills the login form's server URL from settings, matching the attribute
					// name case-insensitively.
					var server = attributes.Find(attr => attr.Name.Equals("PWBServerURL", StringComparison.InvariantCultureIgnoreCase));
					if (server != null) {
						server.Value = Settings.Instance.Server;
					}
				}
				if (formName.Equals("SetSessionConfig")) {
					var autoname = attributes.Find(attr => attr.Name.Equals("pwbAutonameRule", StringComparison.InvariantCultureIgnoreCase));
					if (autoname != null) {
						autoname.Value = Settings.Instance.AutoNameRule;
					}
				}



				var grid = new Grid() { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Top };
				grid.ColumnDefinitions.Add(new ColumnDefinition());
				grid.ColumnDefinitions.Add(new ColumnDefinition());

				// No change callback is passed, so local forms never ask the server to refresh,
				// unlike server forms.
				formAttributesAndControls = Common.LoadFormAttributesToGrid(attributes, grid, null, true, null);


				// UpdateCustomDialog relies on this grid being Data's first child.
				Data.Children.Add(grid);
			} catch (Exception e) {
				MessageWindow.ShowErrorWindow(e, "");
			}
		}


		/// <summary>
		/// Runs before the public constructors' bodies, so the buttons exist even if form loading
		/// fails.
		/// </summary>
		private DynamicInputWindow(IEnumerable<ButtonTemplate> buttons, CallAction okAction) : this() {
			this.OkAction = okAction;

			foreach (var itemButton in buttons) {
				// A null IsCancel or IsDefault counts as false. For example, {"OK", IsDefault
				// true} is wired to OkButton, while {"Cancel", IsCancel true} gets no handler and
				// relies on WPF's cancel behaviour.
				var button = new Button() { Content = $"{itemButton.Identifier}", IsCancel = itemButton.IsCancel.GetValueOrDefault(), IsDefault = itemButton.IsDefault.GetValueOrDefault() };
				if (itemButton.IsDefault.GetValueOrDefault()) {
					button.Click += OkButton;
				}
				Buttons.Children.Add(button);
			}
		}

		/// <summary>
		/// Constructor used for window coming from server
		/// </summary>
		public DynamicInputWindow(IEnumerable<ButtonTemplate> buttons, string formTitle, List<FormAttribute> formAttributes, Item dialogItem, Item correspondingIt, MenuEntry entry, string formName, CallAction okAction) : this() {
			DialogItem = dialogItem;
			CorrespondingItem = correspondingIt;
			this.dynContextAction = entry;
			var grid = new Grid() { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Top };
			grid.ColumnDefinitions.Add(new ColumnDefinition());
			grid.ColumnDefinitions.Add(new ColumnDefinition());

			formAttributesAndControls = Common.LoadFormAttributesToGrid(formAttributes, grid, null, true, UpdateCustomDialog);


			Data.Children.Add(grid);

			this.Title = formTitle;
			FormName = formName;
			// entry is read here without a null check, and this constructor has no try block.
			ServerMethodOKAction = entry.Name;
			this.OkAction = okAction;

			foreach (var itemButton in buttons) {
				var button = new Button() { Content = $"{itemButton.Identifier}", IsCancel = itemButton.IsCancel.GetValueOrDefault(), IsDefault = itemButton.IsDefault.GetValueOrDefault() };
				if (itemButton.IsDefault.GetValueOrDefault()) {
					button.Click += OkButton;
				}
				Buttons.Children.Add(button);
			}
		}

		#endregion

		/// <summary>
		/// Starts empty, so OkButton still works with an empty map when loading failed; each grid
		/// load replaces it.
		/// </summary>
		private Dictionary<FormAttribute, FrameworkElement> formAttributesAndControls = new Dictionary<FormAttribute, FrameworkElement>();

		/// <summary>
		/// Constructor used for a VERY2 simple dialog
		/// </summary>
		private DynamicInputWindow() {
			this.InitializeComponent();
		}

		private void OkButton(object sender, RoutedEventArgs e) {
			try {
				if (this.OkAction != null) {
					//Ask for confirmation if specified
					var proceed = true;
					// Confirmation is skipped only when Confirm is exactly "false".
					if (dynContextAction != null && !dynContextAction.Confirm.Equals("false")) {
						proceed = MessageWindow.ShowQuestionBox("Do you want to perform the action " + dynContextAction.DisplayName + "?");
					}
					if (proceed) {
						Common.GetValuesOfControls(formAttributesAndControls, true);
						//Update/populate the dialog item corresponding to the dialog
						if (dialogItem != null) {
							// Updated before the action runs, so the action sees the entered
							// values on the item.
							dialogItem.UpdateFromFormAttributes(formAttributesAndControls.Keys, true);
						}
						using (var tr = new TimeTrace("TELDEVIA.PDM.GUI.DynamicWindow.DynamicInputWindow.OkButton", Settings.Instance, true)) {
							tr.Log("before this.OkAction");
							this.OkAction(this, formAttributesAndControls);
							tr.Log("after this.OkAction");
						}
					}
				}
				// Also runs when OkAction is null or confirmation was declined, so the dialog
				// closes either way.
				this.DialogResult = true;
			} catch (Exception ex) {
				MessageWindow.ShowErrorWindow(ex, "");
			}
		}

		private void UpdateCustomDialog(object sender, EventArgs e) {
			var items = new List<Item> {
				CorrespondingItem
			};
			// This local shadows the dialogItem field, which is left untouched.
			var dialogItem = new Item(null, null, null, null, "/CAD/Mechanical/Part", "*", true);
			if (dialogItem != null) {
				dialogItem.PDMAttributes.Add("form", formName);
				dialogItem.PDMAttributes.Add("key", "Primary");
				Common.GetValuesOfControls(formAttributesAndControls, false);
				dialogItem.UpdateFromFormAttributes(formAttributesAndControls.Keys, true);

				// CorrespondingItem travels in the items list as context for the server.
				NXCoreConnectorGetDynDialogEventArgs eventArgs = new NXCoreConnectorGetDynDialogEventArgs(EventType.GetDynDialog, dialogItem, EventContext.Form, FormName, "DialogUpdate", items, "", null);

				Engine.GetDynDialogFromServer(dialogItem, eventArgs);
				// Rebuilds the same grid and passes itself again, so later changes keep
				// refreshing; replacing the map lets OkButton read the new controls.
				this.formAttributesAndControls = Common.LoadFormAttributesToGrid(eventArgs.FormAttributes, (Grid)this.Data.Children[0], null, true, UpdateCustomDialog);
			}
		}

		/// <summary>
		/// Any login exception is swallowed and reported only as the "failed" result string.
		/// </summary>
		private void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e) {
			var credentials = (Credentials)e.Argument;
			try {
				Engine.Login(sender, new NXCoreConnectorLoginEventArgs(EventType.Login, credentials, null));
				e.Result = "succeeded";
			} catch {
				e.Result = "failed";
			}
		}

		/// <summary>
		/// Closes the window and clears the override cursor whatever the login result was.
		/// </summary>
		private void BackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
			this.Close();
			Mouse.OverrideCursor = null;
		}
	}
}
