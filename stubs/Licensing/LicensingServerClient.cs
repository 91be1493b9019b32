// Stand-in for the maker's licensing server, which cannot be had here: it grants no licence to any fingerprint,
// so every install that it serves is unlicensed.
using System.Collections.Generic;

namespace Talbezo.Licensing;

public class LicensingServerClient
{
    public IReadOnlyList<string> GetLicenses(IEnumerable<string> fingerprints) => new List<string>();
}
