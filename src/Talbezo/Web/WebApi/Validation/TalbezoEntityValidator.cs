/*
 * Checks a posted entity against its collection's editor. The editor mapper reports which fields
 * are visible for the entity in the given mode, and read-only fields among them are skipped. An
 * empty or whitespace value adds a "required" error only when the field is required. A non-empty
 * value that fails the field's regex adds a "not valid" error. Errors are keyed by the property
 * name in the model state.
 */
using System;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Talbezo.Configuration;
using Talbezo.Configuration.Editors;
using Talbezo.Extensions;
using Talbezo.Web.Models;
using Talbezo.Web.Models.Mappers;

namespace Talbezo.Web.WebApi.Validation;

/// <summary>Checks an entity against the required and regex rules of the editor's fields that the user sees.</summary>
public class TalbezoEntityValidator
{
    private readonly TalbezoEditorMapper _editorMapper;
    private readonly IServiceProvider _serviceProvider;

    public TalbezoEntityValidator(TalbezoEditorMapper editorMapper, IServiceProvider serviceProvider)
    {
        _editorMapper = editorMapper;
        _serviceProvider = serviceProvider;
    }

    public void Validate(TalbezoCollectionConfig collection, ModelStateDictionary modelState, TalbezoEntityPostModel postModel, object entity, TalbezoEditorMode mode)
    {
        foreach (var field in _editorMapper.GetVisibleFields(collection, entity, mode, _serviceProvider))
        {
            if (field.IsReadOnly)
            {
                continue;
            }

            // Values are checked as strings: an int property holding 0 gives "0", which is not
            // empty, so it passes the required check.
            var value = entity.GetPropertyValue(field.Property)?.ToString();
            if (string.IsNullOrWhiteSpace(value))
            {
                if (field.IsRequired)
                {
                    modelState.AddModelError(field.Property.Name, $"{field.Label} is required");
                }
            }
            else if (!string.IsNullOrEmpty(field.ValidationRegex) && !Regex.IsMatch(value, field.ValidationRegex))
            {
                // Regex.IsMatch finds a match anywhere in the value, so a pattern without ^ and $
                // accepts any value merely containing a match; for example, \d accepts "a1".
                modelState.AddModelError(field.Property.Name, $"{field.Label} is not valid");
            }
        }
    }
}
