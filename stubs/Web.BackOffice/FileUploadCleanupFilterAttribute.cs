// Stand-in for Umbraco.Cms.Web.BackOffice (Umbraco 13, not served here): deletes the temporary files
// of a posted model once the action has run.
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Filters;
using Umbraco.Cms.Core.Models.ContentEditing;

namespace Umbraco.Cms.Web.BackOffice.Filters;

public class FileUploadCleanupFilterAttribute : ActionFilterAttribute
{
    public FileUploadCleanupFilterAttribute(bool textForDisallowed = true)
    {
    }

    public override async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var models = context.ActionArguments.Values.OfType<IHaveUploadedFiles>().ToList();
        await next();
        foreach (var file in models.SelectMany(x => x.UploadedFiles).Where(x => File.Exists(x.TempFilePath)))
        {
            File.Delete(file.TempFilePath);
        }
    }
}
