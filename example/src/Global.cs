using System;
using System.Web;
using NCommet.Core.Services;

namespace NCommet.Example
{
    /// <summary>
    /// Configures log4net from web.config and builds the container, which starts the modules.
    /// </summary>
    public class Global : HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {
            log4net.Config.XmlConfigurator.Configure();
            // the container is built on first use: build it now, so that the modules start here
            GC.KeepAlive(NCommetContainer.Instance);
        }
    }
}
