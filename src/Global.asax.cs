/*
 * Registers DZService under the route DZService1 when the web application starts, so WCF hosts it
 * through routing; the remaining application and session handlers are empty.
 */
using System;
using System.Web;
using System.Web.Routing;
using System.Web.Security;
using System.ServiceModel.Activation;
using GARTAREX.Library;
using System.Data.SqlClient;
using Service;

namespace Service
{
	public class Global : System.Web.HttpApplication
	{
		protected void Application_Start(object sender, EventArgs e)
		{
			RegisterRoutes();
		}

		private void RegisterRoutes()
		{
			ServiceHostFactory factory = new ServiceHostFactory();

			// ServiceHostFactory builds the host for DZService on the first request to this route,
			// without needing a .svc file.
			RouteTable.Routes.Add(new ServiceRoute("DZService1", factory, typeof(Service.DZService)));
		}

		protected void Session_Start(object sender, EventArgs e)
		{

		}

		protected void Application_BeginRequest(object sender, EventArgs e)
		{

		}

		protected void Application_AuthenticateRequest(object sender, EventArgs e)
		{

		}

		protected void Application_Error(object sender, EventArgs e)
		{

		}

		protected void Session_End(object sender, EventArgs e)
		{

		}

		protected void Application_End(object sender, EventArgs e)
		{

		}

	}
}
