/*
 * Startup hook that, when xDB is enabled, creates the processing subsystem from the
 * automation/liveSession/processingSubsystem configuration node. It then initializes the subsystem
 * and registers it with the ASP.NET hosting environment, which notifies registered objects of
 * shutdown.
 */
using Sitecore.Analytics.Core;
using Sitecore.Configuration;
using Sitecore.Diagnostics;
using Sitecore.Events.Hooks;
using Sitecore.Xdb.Configuration;
using System.Web.Hosting;

namespace Sitecore.EngagementAutomation.LiveSessionAgent
{
    public class SubsystemLoader : IHook
    {
        public void Initialize()
        {
            if (!XdbSettings.Enabled)
            {
                Log.Info("Automation live session processing subsystem loader is not initialized as Analytics is disabled.", this);

                return;
            }

            var subsystem = Factory.CreateObject("automation/liveSession/processingSubsystem", false) as Subsystem;
            // The cast yields null when the node builds something other than a Subsystem, and this
            // assert then throws.
            Assert.IsNotNull(subsystem, "Failed to create the automation live session processing subsystem.");

            subsystem.Initialize();
            HostingEnvironment.RegisterObject(subsystem);
            Log.Info("[Analytics]: Automation live session processing SubsystemLoader hook initialized.", this);
        }
    }
}
