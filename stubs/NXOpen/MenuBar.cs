// Stand-in for the Siemens NX host API (namespace NXOpen.MenuBar): menu actions, buttons and the context menu.
// The host side presses a button with Press and right-clicks the selection with OpenContextMenu.
using System.Collections.Generic;
using System.Linq;

namespace NXOpen.MenuBar
{
    public class MenuBarManager
    {
        public enum CallbackStatus { Continue }

        public delegate CallbackStatus ActionCallback(MenuButtonEvent buttonEvent);
        public delegate int ConfigureContextMenu(ContextMenu menu, ContextMenuProperties props);

        private readonly Dictionary<string, ActionCallback> actions = new Dictionary<string, ActionCallback>();
        private readonly Dictionary<string, MenuButton> buttons = new Dictionary<string, MenuButton>();
        private readonly List<ConfigureContextMenu> contextMenuCallbacks = new List<ConfigureContextMenu>();

        internal MenuBarManager() { }

        public void AddMenuAction(string actionName, ActionCallback callback) => actions[actionName] = callback;

        // The menu file of this session defines every button the plug-in names.
        public MenuButton GetButtonFromName(string buttonName)
        {
            if (!buttons.ContainsKey(buttonName))
                buttons[buttonName] = new MenuButton(buttonName);
            return buttons[buttonName];
        }

        public int RegisterConfigureContextMenuCallback(string name, string description, ConfigureContextMenu callback)
        {
            contextMenuCallbacks.Add(callback);
            return contextMenuCallbacks.Count;
        }

        // Host side: the user presses the button (default: named like the action) that the menu file binds to the action.
        public CallbackStatus Press(string actionName, string buttonName = null)
        {
            if (!actions.TryGetValue(actionName, out ActionCallback action))
                throw new NXException("No menu action '" + actionName + "' is registered");
            return action(new MenuButtonEvent(GetButtonFromName(buttonName ?? actionName)));
        }

        // Host side: the user opens the context menu on the current selection, e.g. in context "Assemblies.Component".
        public ContextMenu OpenContextMenu(string context)
        {
            var menu = new ContextMenu(context);
            foreach (ConfigureContextMenu callback in contextMenuCallbacks.ToList())
                callback(menu, new ContextMenuProperties(context));
            return menu;
        }
    }

    public class MenuButton
    {
        public enum SensitivityStatus { Insensitive, Sensitive }

        internal MenuButton(string buttonName)
        {
            ButtonName = buttonName;
        }

        public string ButtonName { get; }
        public SensitivityStatus ButtonSensitivity { get; set; } = SensitivityStatus.Sensitive;
    }

    public class MenuButtonEvent
    {
        internal MenuButtonEvent(MenuButton activeButton)
        {
            ActiveButton = activeButton;
        }

        public MenuButton ActiveButton { get; }
    }

    public class ContextMenuProperties
    {
        internal ContextMenuProperties(string context)
        {
            Context = context;
        }

        public string Context { get; }
    }

    public class ContextMenu
    {
        private readonly List<MenuButton> buttons = new List<MenuButton>();
        private readonly List<ContextMenu> submenus = new List<ContextMenu>();

        internal ContextMenu(string name)
        {
            Name = name;
        }

        // Host side: what the menu shows.
        public string Name { get; }
        public IReadOnlyList<MenuButton> Buttons => buttons;
        public IReadOnlyList<ContextMenu> Submenus => submenus;

        public void AddMenuButton(MenuButton button, int position) => buttons.Insert(position < 0 ? buttons.Count : System.Math.Min(position, buttons.Count), button);

        public ContextMenu AddSubmenu(string name, int position)
        {
            var submenu = new ContextMenu(name);
            submenus.Insert(position < 0 ? submenus.Count : System.Math.Min(position, submenus.Count), submenu);
            return submenu;
        }
    }
}
