using System;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;

namespace Keysight.Tap.Plugins.RestApi
{
    /// <summary>
    /// The host mode whose server serves the controller.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
    public class ControllerTypeAttribute : Attribute
    {
        public RestType Type { get; }

        public ControllerTypeAttribute(RestType type)
        {
            Type = type;
        }
    }

    /// <summary>
    /// Serves only the controllers whose ControllerType is the host's mode.
    /// </summary>
    internal class ControllerTypeFeatureProvider : ControllerFeatureProvider
    {
        private readonly RestType hostType;

        public ControllerTypeFeatureProvider(RestType hostType)
        {
            this.hostType = hostType;
        }

        protected override bool IsController(TypeInfo typeInfo)
        {
            return base.IsController(typeInfo) && typeInfo.GetCustomAttribute<ControllerTypeAttribute>(true)?.Type == hostType;
        }

        /// <summary>
        /// Puts this provider in place of the default one, with this plug-in as an application part.
        /// </summary>
        public static void Register(ApplicationPartManager manager, RestType hostType)
        {
            var assembly = typeof(ControllerTypeFeatureProvider).Assembly;
            if (!manager.ApplicationParts.OfType<AssemblyPart>().Any(p => p.Assembly == assembly))
                manager.ApplicationParts.Add(new AssemblyPart(assembly));
            foreach (var provider in manager.FeatureProviders.OfType<ControllerFeatureProvider>().ToList())
                manager.FeatureProviders.Remove(provider);
            manager.FeatureProviders.Add(new ControllerTypeFeatureProvider(hostType));
        }
    }
}
