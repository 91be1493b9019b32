// Stand-in for Umbraco.Cms.Web.Common (Umbraco 13, not served here): binds the query string into a FormCollection.
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace Umbraco.Cms.Web.Common.ModelBinders;

public class HttpQueryStringModelBinder : IModelBinder
{
    public Task BindModelAsync(ModelBindingContext bindingContext)
    {
        var query = bindingContext.HttpContext.Request.Query.ToDictionary(x => x.Key, x => x.Value);
        bindingContext.Result = ModelBindingResult.Success(new FormCollection(query));
        return Task.CompletedTask;
    }
}
