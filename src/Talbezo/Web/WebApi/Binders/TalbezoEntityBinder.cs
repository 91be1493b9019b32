/*
 * Reads a form post and deserializes the JSON held in the form field named after the bound model
 * into T. When T carries uploaded files, each posted file is copied to a randomly named file under
 * the hosting environment's temp FileUploads folder. The file's field name, original name and temp
 * path are then recorded on the model.
 */
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Umbraco.Cms.Core.Hosting;
using Umbraco.Cms.Core.Models.ContentEditing;
using Umbraco.Cms.Core.Models.Editors;

namespace Talbezo.Web.WebApi.Binders;

/// <summary>Binds a multipart post: the model's JSON in the field of the model's name, its files beside it, each named by its property alias.</summary>
public class TalbezoEntityBinder<T> : IModelBinder
{
    public async Task BindModelAsync(ModelBindingContext bindingContext)
    {
        var request = bindingContext.HttpContext.Request;
        if (!request.HasFormContentType)
        {
            // A non-form request leaves the binding result unset, so no model is bound.
            return;
        }

        var form = await request.ReadFormAsync();
        var model = JsonConvert.DeserializeObject<T>(form[bindingContext.ModelName]);
        if (model is IHaveUploadedFiles withFiles)
        {
            var tempPath = bindingContext.HttpContext.RequestServices.GetRequiredService<IHostingEnvironment>().LocalTempPath;
            // CreateDirectory does nothing when the folder already exists, so this is safe to
            // repeat on every request.
            Directory.CreateDirectory(Path.Combine(tempPath, "FileUploads"));
            foreach (var file in form.Files)
            {
                // A random name for each file keeps two uploads with the same client file name
                // from overwriting each other.
                var tempFilePath = Path.Combine(tempPath, "FileUploads", Path.GetRandomFileName());
                await using (var stream = File.Create(tempFilePath))
                {
                    await file.CopyToAsync(stream);
                }

                // file.Name is the form field's name, which the posting side sets to the property
                // alias.
                withFiles.UploadedFiles.Add(new ContentPropertyFile { PropertyAlias = file.Name, FileName = file.FileName, TempFilePath = tempFilePath });
            }
        }

        bindingContext.Result = ModelBindingResult.Success(model);
    }
}
