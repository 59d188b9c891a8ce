// Stand-in for the CRM server's plug-in host: hands a plug-in's Execute the context, the organization service and the tracing service.
using System;
using Microsoft.Xrm.Sdk;

namespace CrmStandIn
{
    public class ServiceProvider : IServiceProvider, IOrganizationServiceFactory, ITracingService
    {
        readonly IPluginExecutionContext context;
        readonly IOrganizationService service;

        public ServiceProvider(IPluginExecutionContext context, IOrganizationService service)
        {
            this.context = context;
            this.service = service;
        }

        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(IPluginExecutionContext))
                return context;
            if (serviceType == typeof(IOrganizationServiceFactory) || serviceType == typeof(ITracingService))
                return this;
            return null;
        }

        /// <summary>
        /// The userId is ignored and every caller gets the same service, where CRM runs calls as
        /// the given user.
        /// </summary>
        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            return service;
        }

        public void Trace(string format, params object[] args)
        {
            Console.WriteLine(args.Length == 0 ? format : string.Format(format, args));
        }
    }

    /// <summary>
    /// Unset properties stay null or zero, such as InputParameters, where CRM fills them.
    /// </summary>
    public class PluginExecutionContext : IPluginExecutionContext
    {
        public int Stage { get; set; }
        public IPluginExecutionContext ParentContext { get; set; }
        public int Mode { get; set; }
        public int IsolationMode { get; set; }
        public int Depth { get; set; }
        public string MessageName { get; set; }
        public string PrimaryEntityName { get; set; }
        public Guid? RequestId { get; set; }
        public string SecondaryEntityName { get; set; }
        public ParameterCollection InputParameters { get; set; }
        public ParameterCollection OutputParameters { get; set; }
        public ParameterCollection SharedVariables { get; set; }
        public Guid UserId { get; set; }
        public Guid InitiatingUserId { get; set; }
        public Guid BusinessUnitId { get; set; }
        public Guid OrganizationId { get; set; }
        public string OrganizationName { get; set; }
        public Guid PrimaryEntityId { get; set; }
        public EntityImageCollection PreEntityImages { get; set; }
        public EntityImageCollection PostEntityImages { get; set; }
        public EntityReference OwningExtension { get; set; }
        public Guid CorrelationId { get; set; }
        public bool IsExecutingOffline { get; set; }
        public bool IsOfflinePlayback { get; set; }
        public bool IsInTransaction { get; set; }
        public Guid OperationId { get; set; }
        public DateTime OperationCreatedOn { get; set; }
    }
}
