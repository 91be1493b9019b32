using Talbezo.Licensing;
using Talbezo.Web.Controllers.Api;
using Talbezo.Web.Controllers.Trees;
using System.Collections.Generic;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Notifications;
using Umbraco.Extensions;
using Talbezo.Web;
using Microsoft.AspNetCore.Routing;
using System;

namespace Talbezo.Web.Events.Handlers
{
    /// <summary>
    /// Handles the ServerVariablesParsing notification in order to inject the talbezo server variables.
    /// </summary>
    public class InjectTalbezoWebServerVariables : INotificationHandler<ServerVariablesParsingNotification>
    {
        private readonly LinkGenerator _linkGenerator;
        private readonly InstanceIdLicensingFingerprinter _fingerprinter;

        public InjectTalbezoWebServerVariables(LinkGenerator linkGenerator, InstanceIdLicensingFingerprinter fingerprinter)
        {
            _linkGenerator = linkGenerator;
            _fingerprinter = fingerprinter;
        }

        /// <summary>
        /// Handles the ServerVariablesParsing notification in order to inject the talbezo server variables.
        /// </summary>
        /// <param name="notification">Notification class that is sent when server variables are being parsed</param>
        public void Handle(ServerVariablesParsingNotification notification)
        {
            // If an existing "talbezo" container doesn't exist, create one
            if (!notification.ServerVariables.ContainsKey("talbezo"))
            {
                notification.ServerVariables.Add("talbezo", new Dictionary<string, object>());
            }

            var instanceIdLicensingFingerprint = "";
            try
            {
                instanceIdLicensingFingerprint = _fingerprinter?.GetFingerprint();
            }
            catch
            { }

            // Puts the current Talbezo version and licensing fingerprint on the ServerVariables output, 
            // so when you load in the back office, it is available in Umbraco's front-end JS via Umbraco.Sys.ServerVariables.talbezo.talbezoInfo
            ((Dictionary<string, object>)notification.ServerVariables["talbezo"]).Add("talbezoInfo", new { talbezoVersion = typeof(TalbezoConstants).Assembly.GetName().Version.ToString(3), lfp = instanceIdLicensingFingerprint });

            // Puts the API URLs on the Umbraco JS ServerVariables output, so when you load in the back office, it is available in Umbraco's
            // front-end JS via Umbraco.Sys.ServerVariables.talbezo.talbezoUrls.talbezoApiBaseUrl
            ((Dictionary<string, object>)notification.ServerVariables["talbezo"]).Add("talbezoUrls", new Dictionary<string, object>
            {
                { "talbezoApiBaseUrl", _linkGenerator.GetUmbracoApiServiceBaseUrl<TalbezoApiController>(c => c.Dummy()) },
            });
        }
    }
}
