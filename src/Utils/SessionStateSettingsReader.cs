/*
 * Reads the ASP.NET sessionState configuration section once at construction, throwing if it is
 * absent. It exposes the section's timeout, which bounds both how far ahead wake-ups are queued
 * and how long a contact may be re-queued.
 */
using Sitecore.Diagnostics;
using System;
using System.Web.Configuration;

namespace Sitecore.EngagementAutomation.LiveSessionAgent
{
    public class SessionStateSettingsReader
    {
        private SessionStateSection sessionSection;

        public SessionStateSettingsReader()
        {
            sessionSection =
                (SessionStateSection)WebConfigurationManager.GetSection("system.web/sessionState");

            Assert.IsNotNull(sessionSection, "sessionSection cannot be null.");
        }

        public virtual TimeSpan Timeout => sessionSection.Timeout;
    }
}
