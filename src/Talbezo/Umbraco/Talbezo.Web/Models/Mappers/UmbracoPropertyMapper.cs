/*
 * Maps Talbezo property definitions to and from Umbraco's property editor models.
 * ToContentPropertyDisplayModel resolves a data type and builds the display model that the back
 * office editor renders, converting the value through that data type's value editor.
 * FromContentPropertyBasicModel resolves the data type and returns a ContentPropertyMaping that
 * holds a deferred conversion. That conversion only runs when GetValue is called. It then cleans
 * the uploaded file names, builds content and property-type keys, and runs the value editor's
 * FromEditor. Both methods share the injected short string helper and data type helper.
 */
using Talbezo.Extensions;
using Talbezo.Models;
using Talbezo.Web.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Models.ContentEditing;
using Umbraco.Cms.Core.Models.Editors;
using Umbraco.Cms.Core.Strings;
using Umbraco.Extensions;

namespace Talbezo.Web.Models.Mappers
{
    public class UmbracoPropertyMapper
    {
        private readonly IShortStringHelper _shortStringHelper;
        private readonly UmbracoDataTypeHelper _dataTypeHelper;

        public UmbracoPropertyMapper(IShortStringHelper shortStringHelper, UmbracoDataTypeHelper dataTypeHelper)
        {
            _shortStringHelper = shortStringHelper;
            _dataTypeHelper = dataTypeHelper;
        }

        public ContentPropertyDisplay ToContentPropertyDisplayModel(DataTypeReference dataTypeRef, int id, string alias, string label, string description, object value, bool isRequired = false, string regexPattern = null, bool hideLabel = false, bool isReadOnly = false)
        {
            // The read-only flag goes to the resolver and is also used below to relax validation.
            var dataType = _dataTypeHelper.ResolveDataType(dataTypeRef, isReadOnly);
            var valueEditor = dataType.Editor.GetValueEditor(dataType.Configuration);

            // ToEditor takes a Property rather than a raw value, so a throwaway property of the
            // resolved data type carries the value.
            var tempProp = new Property(new PropertyType(_shortStringHelper, dataType));
            tempProp.SetValue(value);

            // HideLabel is forced on by an explicit true and otherwise follows the value editor's
            // own setting. Mandatory and Pattern are cleared when the property is read-only, so a
            // read-only field never fails the required or regex checks.
            return new ContentPropertyDisplay
            {
                Id = id,
                Alias = alias,
                Label = label,
                Description = description,
                Editor = dataType.Editor.Alias,
                View = valueEditor.View,
                Config = dataType.Editor.GetConfigurationEditor().ToValueEditor(dataType.Configuration),
                HideLabel = hideLabel ? true : valueEditor.HideLabel,
                Value = valueEditor.ToEditor(tempProp),
                Validation = new Umbraco.Cms.Core.Models.ContentEditing.PropertyTypeValidation
                {
                    Mandatory = isReadOnly ? false : isRequired,
                    Pattern = isReadOnly ? null : regexPattern,
                }, 
            };
        }

        public ContentPropertyMaping FromContentPropertyBasicModel(DataTypeReference dataTypeRef, ContentPropertyBasic prop, string collectionSourceAlias, string collectionAlias, object entityId, IEnumerable<ContentPropertyFile> uploadedFiles)
        {
            var dataType = _dataTypeHelper.ResolveDataType(dataTypeRef);
            var valueEditor = dataType.Editor.GetValueEditor(dataType.Configuration);

            // Nothing in this lambda runs until GetValue is called, and it runs again on each
            // call.
            return new ContentPropertyMaping(valueEditor.IsReadOnly, (currentValue) =>
            {
                // Only files whose PropertyAlias matches this property are kept. Their FileName is
                // overwritten in place, so the caller's file objects also get the safe names.
                var propertyFiles = uploadedFiles.Where(x => x.PropertyAlias == prop.Alias).ToArray();
                foreach (var propFile in propertyFiles)
                {
                    propFile.FileName = propFile.FileName.ToSafeFileName(_shortStringHelper);
                }

                // Each alias has its vowels removed and is then cut to its last four characters,
                // and a null alias becomes empty. For example, "products" becomes "prdcts" and
                // then "dcts".
                var trimmedCollectionAlias = Regex.Replace(collectionAlias ?? "", "[aeiou]", "", RegexOptions.IgnoreCase);
                var trimmedCollectionSourceAlias = Regex.Replace(collectionSourceAlias ?? "", "[aeiou]", "", RegexOptions.IgnoreCase);
                var trimmedPropertyAlias = Regex.Replace(prop.Alias, "[aeiou]", "", RegexOptions.IgnoreCase);
                trimmedCollectionAlias = trimmedCollectionAlias.Substring(Math.Max(0, trimmedCollectionAlias.Length - 4));
                trimmedCollectionSourceAlias = trimmedCollectionSourceAlias.Substring(Math.Max(0, trimmedCollectionSourceAlias.Length - 4));
                trimmedPropertyAlias = trimmedPropertyAlias.Substring(Math.Max(0, trimmedPropertyAlias.Length - 4));

                string contentKeySource = $"{entityId}_{trimmedCollectionAlias}_{trimmedCollectionSourceAlias}";
                string propertyTypeKeySource = $"{trimmedPropertyAlias}_{trimmedCollectionAlias}_{trimmedCollectionSourceAlias}";

                // ContentKey uses entityId directly when it is a Guid, and otherwise is encoded
                // from the content key source. PropertyTypeKey is always encoded from its source
                // string.
                var propData = new ContentPropertyData(prop.Value, dataType.Configuration)
                {
                    ContentKey = entityId is Guid entityKey ? entityKey : contentKeySource.EncodeAsGuid(),
                    PropertyTypeKey = propertyTypeKeySource.EncodeAsGuid(),
                    Files = propertyFiles,
                };
                return valueEditor.FromEditor(propData, currentValue);
            });
        }
    }

    /// <summary>
    /// Pairs the value editor's read-only flag with the deferred conversion built by
    /// FromContentPropertyBasicModel. GetValue runs that conversion with the value passed in by the
    /// caller.
    /// </summary>
    public sealed class ContentPropertyMaping
    {
        public bool IsReadOnly { get; }
        private readonly Func<object, object> _valueGetter;

        public object GetValue(object currentValue)
        {
            return _valueGetter(currentValue);
        }

        public ContentPropertyMaping(bool isReadOnly, Func<object, object> valueGetter)
        {
            IsReadOnly = isReadOnly;
            _valueGetter = valueGetter;
        }
    }
}
