/*
 * A menu item with an alias, label, icon, optional separator above it, free-form extra data and
 * one action. The action is one of four subclasses, holding a route, a JavaScript method name, a
 * dialog view or a dialog URL, with a title for the dialogs.
 */
using System.Collections.Generic;

namespace Talbezo.Configuration.MenuItems;

public class TalbezoMenuItem
{
    public string Alias { get; set; }

    public string Name { get; set; }

    public string Icon { get; set; }

    public bool SeparatorBefore { get; set; }

    public Dictionary<string, object> AdditionalData { get; } = new();

    public TalbezoMenuItemAction Action { get; set; }
}

public abstract class TalbezoMenuItemAction
{
}

public class TalbezoMenuItemRouteAction : TalbezoMenuItemAction
{
    public string Route { get; set; }
}

public class TalbezoMenuItemJavacriptAction : TalbezoMenuItemAction
{
    public string JsMethod { get; set; }
}

public class TalbezoMenutItemDialogViewAction : TalbezoMenuItemAction
{
    public string View { get; set; }

    public string Title { get; set; }
}

public class TalbezoMenutItemDialogUrlAction : TalbezoMenuItemAction
{
    public string Url { get; set; }

    public string Title { get; set; }
}
