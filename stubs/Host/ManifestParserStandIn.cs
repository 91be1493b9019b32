// Stand-in for Umbraco.Cms.Infrastructure's manifest parser (Umbraco 13, not served here): the host has no
// package.manifest files, so the combined manifest adds no sections, dashboards or content apps.
using System.Collections.Generic;
using Umbraco.Cms.Core.Manifest;
using Umbraco.Cms.Core.Models.ContentEditing;
using Umbraco.Cms.Core.PropertyEditors;

namespace Umbraco.Cms.StandIn;

public class ManifestParserStandIn
{
    public CompositePackageManifest CombinedManifest { get; } = new(
        new List<IDataEditor>(),
        new List<IDataEditor>(),
        new List<GridEditor>(),
        new List<ManifestContentAppDefinition>(),
        new List<ManifestDashboard>(),
        new List<ManifestSection>(),
        new Dictionary<BundleOptions, IReadOnlyList<ManifestAssets>>(),
        new Dictionary<BundleOptions, IReadOnlyList<ManifestAssets>>());
}
