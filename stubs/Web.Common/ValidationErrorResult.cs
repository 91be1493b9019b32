// Stand-in for Umbraco.Cms.Web.Common (Umbraco 13, not served here): ValidationErrorResult, a 400 carrying the model with its errors.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Umbraco.Cms.Web.Common.ActionsResults;

public class ValidationErrorResult : ObjectResult
{
    public ValidationErrorResult(object value)
        : base(value) => StatusCode = StatusCodes.Status400BadRequest;
}
