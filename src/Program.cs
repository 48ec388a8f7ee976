using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using System.Xaml;
using Sebarf.Core.Interfaces;
using Sebarf.Services;
using Sebarf.Services.Impl;
using teltetro.Services;
using teltetro.Steps;
using Utils;

namespace teltetro
{
    /// <summary>
    /// The start, teltetro.exe FRAMES FILE.xaml...: loads the chains of steps and the services
    /// from XAML, hands the first available capture source to each chain for FRAMES frames, and
    /// prints the settings and the statistics.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            int frames;
            if (args.Length < 2 || !int.TryParse(args[0], out frames))
            {
                Console.Error.WriteLine("usage: teltetro.exe FRAMES FILE.xaml...");
                return 2;
            }
            var chains = new List<IProcessStep>();
            var locator = CreateServices(args.Skip(1).Select(XamlServices.Load), chains);
            PrintSettings(chains, Console.Out);
            bool ran = Run(locator, chains, frames);
            if (ran)
            {
                PrintStatistics(locator, Console.Out);
            }
            else
            {
                Console.Error.WriteLine("no capture source is available");
            }
            // The folder source's preloading thread is a foreground thread.
            Environment.Exit(ran ? 0 : 1);
            return 0;
        }

        /// <summary>
        /// Registers one of each service, then the services loaded from XAML in place of the ones
        /// of the same interface, and fills the requested services of the services, the capture
        /// sources and the chains. A loaded step is the root of a chain.
        /// </summary>
        public static IServiceLocatorService CreateServices(IEnumerable<object> loaded, IList<IProcessStep> chains)
        {
            var services = new List<object>
            {
                new ResetHandlerService(), new StatisticValuesLocatorProviderService(), new ImageProviderLocatorService(),
                new CurrentImageInformationService(), new CurrentCaptureSourceInformationService(),
                new ImageValidRegionProvider(), new DispatcherLocatorService(Dispatcher.CurrentDispatcher),
                new RootPathProviderService(Directory.GetCurrentDirectory()), new CaptureSourcesLocatorService(),
                new DoMatchingByAFastSocialHeuristicService(), new DoMatchingServiceCalraren(), new TimeService()
            };
            foreach (var root in loaded)
            {
                if (root is IProcessStep)
                {
                    chains.Add((IProcessStep)root);
                }
                else
                {
                    services.Add(root);
                }
            }
            var locator = new ServiceLocatorService();
            services.ForEach(locator.RegisterService);
            foreach (var target in services.Concat(Sources(locator)))
            {
                new ResolveDependenciesRequestHandler().ProcessRequest(new ResolveDependenciesRequest { ResolveMyReferences = target }, locator);
            }
            foreach (var chain in chains)
            {
                ServiceDependencySolver.ResolveDependencies(chain, locator);
            }
            return locator;
        }

        private static ICaptureSource[] Sources(IServiceLocatorService locator)
        {
            return ((ICaptureSourceLocatorService)locator.GetService(typeof(ICaptureSourceLocatorService))).GetAvailableSources();
        }

        /// <summary>
        /// Hands the first available capture source to each chain's root, in order, for the
        /// number of frames; false when no capture source is available.
        /// </summary>
        public static bool Run(IServiceLocatorService locator, IList<IProcessStep> chains, int frames)
        {
            var source = Sources(locator).FirstOrDefault(s => s.IsAvailable);
            if (source == null)
            {
                return false;
            }
            var disposable = source as IDisposableCaptureSource;
            if (disposable != null)
            {
                disposable.DoInit();
            }
            // The source is not cleaned up: a polling thread may still query it. It ends with the process.
            for (int frame = 0; frame < frames; frame++)
            {
                foreach (var chain in chains.Where(c => c.CanProcessItem(source)))
                {
                    chain.ProcessItem(source);
                }
            }
            return true;
        }

        public static void PrintSettings(IEnumerable<IProcessStep> chains, TextWriter output)
        {
            foreach (var step in chains.SelectMany(chain => new ProcessStepFlattener(chain).Steps))
            {
                output.WriteLine(step.Name);
                foreach (var value in step.ConfigurableValues)
                {
                    output.WriteLine("  {0} = {1}", value.Name, value.Value);
                }
            }
        }

        public static void PrintStatistics(IServiceLocatorService locator, TextWriter output)
        {
            var statistics = (IStatisticValuesLocatorService)locator.GetService(typeof(IStatisticValuesLocatorService));
            foreach (var entry in statistics.StatisticsValues)
            {
                output.WriteLine("{0}={1}", entry.Name, entry.Value);
            }
        }
    }
}
