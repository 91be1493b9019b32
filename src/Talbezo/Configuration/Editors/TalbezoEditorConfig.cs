/*
 * Describes the editor forms of both collections and action settings: ordered fieldsets of fields,
 * each bound to one property with its label, Umbraco data type and checks. A fieldset's visibility
 * expression sees the object being edited and whether it is being created or updated.
 */
using System;
using System.Collections.Generic;
using Talbezo.Models;

namespace Talbezo.Configuration.Editors;

public enum TalbezoEditorMode
{
    Create,
    Update,
}

/// <summary>An editor: a collection's, or an action's settings.</summary>
public interface ITalbezoFieldsetsContainerConfig
{
    List<TalbezoEditorFieldsetConfig> Fieldsets { get; }
}

public class TalbezoEditorFieldsetConfig
{
    public string Name { get; set; }

    public List<TalbezoEditorFieldConfig> Fields { get; } = new();

    /// <summary>
    /// By default every fieldset is shown.
    /// </summary>
    public Func<TalbezoEditorFieldsetVisibilityContext, bool> VisibilityExpression { get; set; } = _ => true;
}

public class TalbezoEditorFieldConfig
{
    public TalbezoPropertyConfig Property { get; set; }

    public string Label { get; set; }

    public string Description { get; set; }

    /// <summary>
    /// Fields use Umbraco's textbox data type unless another DataTypeReference is given.
    /// </summary>
    public DataTypeReference DataType { get; set; } = new(Umbraco.Cms.Core.Constants.DataTypes.Textbox);

    public bool IsRequired { get; set; }

    public string ValidationRegex { get; set; }

    public bool IsReadOnly { get; set; }

    public bool HideLabel { get; set; }
}

public class TalbezoEditorFieldsetVisibilityContext : TalbezoContextBase
{
    /// <summary>The entity, or the settings object, being edited.</summary>
    public object Source { get; set; }

    public TalbezoEditorMode EditorMode { get; set; }
}

public class TalbezoSettingsConfig : ITalbezoFieldsetsContainerConfig
{
    /// <summary>
    /// The class of the settings object whose properties the fields name.
    /// </summary>
    public Type SettingsType { get; set; }

    public List<TalbezoEditorFieldsetConfig> Fieldsets { get; } = new();
}
