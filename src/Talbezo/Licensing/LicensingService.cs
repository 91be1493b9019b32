/*
 * Produces fingerprints of the install and asks the licensing server client for the licences
 * granted to them. LicensingService gathers a fingerprint from every registered fingerprinter,
 * skips those that cannot give one, and passes the list to the client in a single call.
 */
using System.Collections.Generic;
using System.Linq;
using Umbraco.Cms.Core.Hosting;

namespace Talbezo.Licensing;

/// <summary>Fingerprints the install (its domain, its instance) for the licensing server.</summary>
public interface ILicensingFingerprinter
{
    bool CanFingerprint();

    string GetFingerprint();

    bool TryGetFingerprint(out string fingerprint);
}

public sealed class InstanceIdLicensingFingerprinter : ILicensingFingerprinter
{
    private readonly IHostingEnvironment _hostingEnvironment;

    public InstanceIdLicensingFingerprinter(IHostingEnvironment hostingEnvironment) => _hostingEnvironment = hostingEnvironment;

    /// <summary>
    /// The instance fingerprint is the hosting environment's application id; with a null or empty
    /// id there is no fingerprint.
    /// </summary>
    public bool CanFingerprint() => !string.IsNullOrEmpty(_hostingEnvironment.ApplicationId);

    public string GetFingerprint() => _hostingEnvironment.ApplicationId;

    public bool TryGetFingerprint(out string fingerprint)
    {
        fingerprint = CanFingerprint() ? GetFingerprint() : null;
        return fingerprint != null;
    }
}

/// <summary>The licences that the licensing server grants to this install's fingerprints.</summary>
public class LicensingService
{
    private readonly IEnumerable<ILicensingFingerprinter> _fingerprinters;
    private readonly LicensingServerClient _server;

    public LicensingService(IEnumerable<ILicensingFingerprinter> fingerprinters, LicensingServerClient server)
    {
        _fingerprinters = fingerprinters;
        _server = server;
    }

    public IReadOnlyList<string> GetLicenses()
    {
        // Fingerprinters that fail TryGetFingerprint yield null and are filtered out, so the list
        // can be shorter than the number of fingerprinters, or empty.
        var fingerprints = _fingerprinters.Select(x => x.TryGetFingerprint(out var fingerprint) ? fingerprint : null).Where(x => x != null).ToList();
        return _server.GetLicenses(fingerprints);
    }

    /// <summary>
    /// True when the server returns at least one licence. Each call goes through GetLicenses again,
    /// with no caching here.
    /// </summary>
    public bool IsLicensed() => GetLicenses().Count > 0;
}
