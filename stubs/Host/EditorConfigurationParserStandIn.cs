// Stand-in for Umbraco.Cms.Infrastructure's EditorConfigurationParser (Umbraco 13, not served here): gives a data type's
// configuration to its editor, as the values of the configuration's [ConfigurationField] properties by key.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Umbraco.Cms.Core.PropertyEditors;
using Umbraco.Cms.Core.Services;

namespace Umbraco.Cms.StandIn;

public class EditorConfigurationParserStandIn : IEditorConfigurationParser
{
    public TConfiguration ParseFromConfigurationEditor<TConfiguration>(IDictionary<string, object> editorValues, IEnumerable<ConfigurationField> fields)
        => throw new NotSupportedException("The stand-in host does not edit data types.");

    public Dictionary<string, object> ParseToConfigurationEditor<TConfiguration>(TConfiguration configuration)
        => typeof(TConfiguration).GetProperties()
            .Select(x => (Property: x, Field: x.GetCustomAttribute<ConfigurationFieldAttribute>()))
            .Where(x => x.Field != null)
            .ToDictionary(x => x.Field.Key, x => x.Property.GetValue(configuration));
}
