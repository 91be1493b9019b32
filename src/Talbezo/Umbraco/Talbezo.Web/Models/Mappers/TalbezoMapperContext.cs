/*
 * Gives the mappers one shared access point, holding each behind a Lazy so it is only built when
 * its property is first read. Each property returns Lazy.Value, so after the first read the same
 * instance comes back on every access. Until a property is read, its mapper's constructor and
 * dependencies are not resolved.
 */
using System;

namespace Talbezo.Web.Models.Mappers
{
    public class TalbezoMapperContext
    {
        /// <summary>
        /// Filled only through the constructor and never reassigned, so every property reads the
        /// same Lazy for the lifetime of this context.
        /// </summary>
        private readonly Lazy<TalbezoSectionMapper> _sectionMapper;
        private readonly Lazy<TalbezoCollectionMapper> _collectionMapper;
        private readonly Lazy<TalbezoEntityMapper> _entityMapper;
        private readonly Lazy<UmbracoPropertyMapper> _umbracoPropertyMapper;
        private readonly Lazy<TalbezoDashboardMapper> _dashboardMapper;
        private readonly Lazy<TalbezoSettingsMapper> _settingsMapper;

        public TalbezoMapperContext(
            Lazy<TalbezoSectionMapper> sectionMapper,
            Lazy<TalbezoCollectionMapper> collectionMapper,
            Lazy<TalbezoEntityMapper> entityMapper,
            Lazy<UmbracoPropertyMapper> umbracoPropertyMapper,
            Lazy<TalbezoDashboardMapper> dashboardMapper,
            Lazy<TalbezoSettingsMapper> settingsMapper
            )
        {
            _sectionMapper = sectionMapper;
            _collectionMapper = collectionMapper;
            _entityMapper = entityMapper;
            _umbracoPropertyMapper = umbracoPropertyMapper;
            _dashboardMapper = dashboardMapper;
            _settingsMapper = settingsMapper;
        }

        /// <summary>
        /// Reading any property here can trigger construction of that mapper and anything it
        /// depends on.
        /// </summary>
        public TalbezoSectionMapper SectionMapper => _sectionMapper.Value;
        public TalbezoCollectionMapper CollectionMapper => _collectionMapper.Value;
        public TalbezoEntityMapper EntityMapper => _entityMapper.Value;
        public UmbracoPropertyMapper UmbracoPropertyMapper => _umbracoPropertyMapper.Value;
        public TalbezoDashboardMapper DashboardMapper => _dashboardMapper.Value;
        public TalbezoSettingsMapper SettingsMapper => _settingsMapper.Value;
    }
}
