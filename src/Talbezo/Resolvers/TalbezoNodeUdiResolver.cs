using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Models.Entities;
using Umbraco.Extensions;

namespace Talbezo.Resolvers;

/// <summary>Gives the Udi of the Umbraco entity (content, media, member...) that a context app shows on.</summary>
public interface ITalbezoNodeUdiResolver
{
    Udi Resolve(IUmbracoEntity entity);
}

public class TalbezoNodeUdiResolver : ITalbezoNodeUdiResolver
{
    public Udi Resolve(IUmbracoEntity entity) => entity.GetUdi();
}
