/*
 * Reflection helpers that read and write an entity's configured property and convert incoming
 * values to the property's type, plus a lookup of the current back-office user's groups.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Talbezo.Configuration;
using Umbraco.Cms.Core.Models.Membership;
using Umbraco.Cms.Core.Security;
using Umbraco.Extensions;

namespace Talbezo.Extensions;

public static class TalbezoExtensions
{
    public static object GetPropertyValue(this object entity, TalbezoPropertyConfig property)
        => property.PropertyInfo.GetValue(entity);

    /// <summary>
    /// The value goes through AsPropertyType first, so a posted string such as "42" lands on an int
    /// property as 42.
    /// </summary>
    public static void SetPropertyValue(this object entity, TalbezoPropertyConfig property, object value)
        => property.PropertyInfo.SetValue(entity, value.AsPropertyType(property));

    /// <summary>Converts a posted or routed value (a string, a JSON value...) to the property's type.</summary>
    public static object AsPropertyType(this object value, TalbezoPropertyConfig property)
    {
        // Nullable types are unwrapped for the checks, so for an int? property "42" goes through
        // the int converter. Null, or a value already of that type, comes straight back, and null
        // becomes the declared type's default.
        var type = Nullable.GetUnderlyingType(property.Type) ?? property.Type;
        if (value is null || type.IsInstanceOfType(value))
        {
            return value ?? property.Type.GetDefaultValue();
        }

        var text = value.ToString();
        // An empty string for a non-string property gives the type's default instead of a
        // converter call.
        return text.Length == 0 && type != typeof(string)
            ? property.Type.GetDefaultValue()
            : TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
    }

    /// <summary>
    /// Gives an empty sequence, not null, when there is no security accessor, no back-office
    /// security or no current user.
    /// </summary>
    public static IEnumerable<IReadOnlyUserGroup> GetCurrentUserGroups(this IServiceProvider serviceProvider)
        => serviceProvider.GetService<IBackOfficeSecurityAccessor>()?.BackOfficeSecurity?.CurrentUser?.Groups
            ?? Enumerable.Empty<IReadOnlyUserGroup>();
}
