/*
 * Identifies the running site for licensing by the host name of the current HTTP request. When no
 * request is active, no fingerprint can be taken.
 */
using Talbezo.Licensing;
using Microsoft.AspNetCore.Http;

namespace Talbezo.Web.Licensing;

public sealed class DomainLicensingFingerprinter : ILicensingFingerprinter
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    public DomainLicensingFingerprinter(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    public bool CanFingerprint()
    {
        var context = _httpContextAccessor.HttpContext;
        // False outside a request, for example on background threads where HttpContext is null.
        return context?.Request != null;
    }

    public string GetFingerprint()
    {
        // Host.Host leaves out any port, so the same host on different ports gives one
        // fingerprint.
        return _httpContextAccessor.HttpContext.Request.Host.Host;
    }

    public bool TryGetFingerprint(out string fingerprint)
    {
        // Callers get null whenever the method returns false.
        fingerprint = null;
        if (CanFingerprint())
        {
            fingerprint = GetFingerprint();
            return true;
        }
        return false;
    }
}
