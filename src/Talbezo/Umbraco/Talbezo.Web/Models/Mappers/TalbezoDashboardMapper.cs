/*
 * Builds the display model for one dashboard: its alias, its name and the aliases of its
 * collections, sorted by ascending Ordinal into a new list, where OrderBy is stable, so equal
 * ordinals keep the order of Collections.Values.
 */
using System.Linq;
using Talbezo.Configuration;

namespace Talbezo.Web.Models.Mappers
{
    public class TalbezoDashboardMapper
    {
        public TalbezoDashboardDisplayModel ToDisplayModel(TalbezoDashboardConfig dashboard)
        {
            return new TalbezoDashboardDisplayModel
            {
                Alias = dashboard.Alias,
                Name = dashboard.Name,
                CollectionAliases = dashboard.Collections.Values.OrderBy(x => x.Ordinal).Select(x => x.Alias).ToList(),
            };
        }
    }
}
