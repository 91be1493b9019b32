using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Talbezo.Configuration.Actions;
using Talbezo.Configuration.Collections;
using Talbezo.Configuration.Editors;
using Umbraco.Cms.Core;

namespace Talbezo.Configuration;

public class TalbezoCollectionConfig : TalbezoChildItemConfig, ITalbezoFieldsetsContainerConfig
{
    public string NameSingular { get; set; }

    public string NamePlural { get; set; }

    public string IconSingular { get; set; }

    public string IconPlural { get; set; }

    public string IconColor { get; set; }

    /// <summary>The POCO type of the collection's rows.</summary>
    public Type EntityType { get; set; }

    public TalbezoPropertyConfig IdProperty { get; set; }

    public TalbezoPropertyConfig NameProperty { get; set; }

    /// <summary>For a collection under a parent entity or Umbraco node: the property holding the parent's id.</summary>
    public TalbezoPropertyConfig ForeignKeyProperty { get; set; }

    /// <summary>The entity's name, where there is no name property.</summary>
    public Func<object, string> NameFormat { get; set; }

    public Func<TalbezoCollectionVisibilityContext, bool> VisibilityExpression { get; set; } = _ => true;

    public Func<TalbezoCollectionPermissionContext, bool> CanCreateExpression { get; set; } = _ => true;

    public Func<TalbezoCollectionPermissionContext, bool> CanUpdateExpression { get; set; } = _ => true;

    public Func<TalbezoCollectionPermissionContext, bool> CanDeleteExpression { get; set; } = _ => true;

    public TalbezoLookup<TalbezoActionConfig> Actions { get; } = new();

    public bool IsVisibleOnSummaryDashboard { get; set; }

    public TalbezoTypeReference<TalbezoDataViewsBuilder> DataViewsBuilder { get; set; }

    public List<TalbezoListViewFieldConfig> ListViewFields { get; } = new();

    public List<TalbezoEditorFieldsetConfig> Fieldsets { get; } = new();

    /// <summary>String properties that a search query looks in.</summary>
    public List<TalbezoPropertyConfig> SearchableProperties { get; } = new();

    public List<TalbezoFilterablePropertyConfig> FilterableProperties { get; } = new();

    public List<TalbezoCardConfig> Cards { get; } = new();

    public TalbezoPropertyConfig SortProperty { get; set; }

    public Direction SortDirection { get; set; }

    public TalbezoActionConfig AddAction(TalbezoActionConfig action) => Actions[action.Alias] = action;
}

/// <summary>A property of the collection's entity type.</summary>
public class TalbezoPropertyConfig
{
    public TalbezoPropertyConfig(Type entityType, string propertyName)
        => PropertyInfo = entityType.GetProperty(propertyName) ?? throw new ArgumentException($"{entityType.Name} has no property {propertyName}");

    public System.Reflection.PropertyInfo PropertyInfo { get; }

    public string Name => PropertyInfo.Name;

    public Type Type => PropertyInfo.PropertyType;
}

public class TalbezoListViewFieldConfig
{
    public TalbezoPropertyConfig Property { get; set; }

    public string Heading { get; set; }
}

public class TalbezoFilterablePropertyConfig
{
    public TalbezoPropertyConfig Property { get; set; }

    public string Label { get; set; }
}

/// <summary>A count of the collection's entities that match the card's where clause.</summary>
public class TalbezoCardConfig
{
    public string Alias { get; set; }

    public string Name { get; set; }

    public string Icon { get; set; }

    public string Color { get; set; }

    /// <summary>An <c>Expression&lt;Func&lt;TEntity, bool&gt;&gt;</c> over the collection's entity type.</summary>
    public LambdaExpression WhereClause { get; set; }
}

/// <summary>A type that the site writes, resolved from the service provider.</summary>
public class TalbezoTypeReference<T>
    where T : class
{
    public TalbezoTypeReference(Type type) => Type = type;

    public Type Type { get; }

    public T Resolve(IServiceProvider serviceProvider)
        => (T)Microsoft.Extensions.DependencyInjection.ActivatorUtilities.GetServiceOrCreateInstance(serviceProvider, Type);
}
