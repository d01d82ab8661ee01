// Stand-in for System.ServiceModel.Activation.ServiceRoute, which Mono lacks: the route hands its requests to
// Mono's own ASP.NET WCF handler for the service type (Mono's ServiceHostFactory cannot create hosts).
using System.Reflection;
using System.Web;
using System.Web.Routing;

namespace System.ServiceModel.Activation
{
	public class ServiceRoute : Route, IRouteHandler
	{
		private readonly IHttpHandler handler;

		public ServiceRoute(string routePrefix, ServiceHostFactoryBase serviceHostFactory, Type serviceType)
			: base(routePrefix + "/{*pathInfo}", null)
		{
			RouteHandler = this;
			Assembly wcf = typeof(ServiceHost).Assembly;
			// creating the handler factory sets Mono's ASP.NET hosting mode
			Activator.CreateInstance(wcf.GetType("System.ServiceModel.Channels.SvcHttpHandlerFactory"));
			handler = (IHttpHandler)Activator.CreateInstance(wcf.GetType("System.ServiceModel.Channels.SvcHttpHandler"),
				serviceType, null, VirtualPathUtility.ToAbsolute("~/" + routePrefix));
		}

		public IHttpHandler GetHttpHandler(RequestContext requestContext)
		{
			return handler;
		}
	}
}
