/*
 * Walks a chain of process steps from the root via GetNextStep and asks the given service locator
 * to resolve each step's references.
 */
using Sebarf.Core.Interfaces;
using Sebarf.Services.Impl;
using Utils;
using teltetro.Services;

namespace teltetro.Steps
{
    public class ServiceDependencySolver
    {
        public static void ResolveDependencies(IProcessStep rootStep, IServiceLocatorService serviceLocator)
        {
            for (var step = rootStep; step != null; step = step.GetNextStep())
            {
                // A new handler is created for each step, so no handler state carries over between
                // steps.
                var resolver = new ResolveDependenciesRequestHandler();
                resolver.ProcessRequest(new ResolveDependenciesRequest() {ResolveMyReferences = step}, serviceLocator);
            }
        }
    }
}
