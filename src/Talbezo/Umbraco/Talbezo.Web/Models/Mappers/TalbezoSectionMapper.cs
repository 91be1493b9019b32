/*
 * Maps a section's configuration to its display model, giving the tree the same alias as the
 * section itself.
 */
using Talbezo.Configuration;
using Talbezo.Models;

namespace Talbezo.Web.Models.Mappers
{
    public class TalbezoSectionMapper
    {
        public TalbezoSectionDisplayModel ToDisplayModel(TalbezoSectionConfig section)
        {
            return new TalbezoSectionDisplayModel
            {
                Alias = section.Alias,
                Name = section.Name,
                TreeAlias = section.Alias,
            };
        }
    }
}
