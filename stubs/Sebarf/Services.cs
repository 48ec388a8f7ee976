// Stand-in for the Sebarf service framework, which no registry serves: the service base class,
// the [ServiceRequest] attribute, a service locator and the request that fills the requested
// services of an object. Only the members that teltetro calls.
using System;
using System.Collections.Generic;
using System.Reflection;
using Sebarf.Core.Interfaces;
using Sebarf.Diagnostics.Interfaces;
using Sebarf.Services.Interfaces;

namespace Sebarf.Services.Interfaces
{
    /// <summary>
    /// Base class of the services.
    /// </summary>
    public class Service
    {
    }

    /// <summary>
    /// Marks a public property that is filled with the registered service of its type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ServiceRequestAttribute : Attribute
    {
        public bool IsOptional { get; set; }
    }
}

namespace Sebarf.Core.Interfaces
{
    /// <summary>
    /// Finds the registered service for a type, or null.
    /// </summary>
    public interface IServiceLocatorService
    {
        object GetService(Type serviceType);
    }
}

namespace Sebarf.Services
{
    /// <summary>
    /// Holds service objects by every interface they have; a later registration for the same
    /// interface wins.
    /// </summary>
    public class ServiceLocatorService : IServiceLocatorService
    {
        private readonly Dictionary<Type, object> m_services = new Dictionary<Type, object>();

        public void RegisterService(object service)
        {
            foreach (var type in service.GetType().GetInterfaces())
            {
                m_services[type] = service;
            }
        }

        public object GetService(Type serviceType)
        {
            object service;
            return m_services.TryGetValue(serviceType, out service) ? service : null;
        }
    }
}

namespace Sebarf.Services.Impl
{
    public class ResolveDependenciesRequest
    {
        public object ResolveMyReferences { get; set; }
    }

    /// <summary>
    /// Sets every public property marked [ServiceRequest] of the object from the locator, by the
    /// property's type.
    /// </summary>
    public class ResolveDependenciesRequestHandler
    {
        public void ProcessRequest(ResolveDependenciesRequest request, IServiceLocatorService locator)
        {
            var target = request.ResolveMyReferences;
            foreach (PropertyInfo property in target.GetType().GetProperties())
            {
                var attribute = (ServiceRequestAttribute)Attribute.GetCustomAttribute(property, typeof(ServiceRequestAttribute));
                if (attribute == null || !property.CanWrite)
                {
                    continue;
                }
                var service = locator.GetService(property.PropertyType);
                Check.AssertException(service != null || attribute.IsOptional,
                                      "no service registered for " + property.PropertyType + " of " + target.GetType());
                if (service != null)
                {
                    property.SetValue(target, service, null);
                }
            }
        }
    }
}
