// Example host (stands in for the platform's service host): finds the ManagedServiceBase exports of
// the service assemblies beside it through MEF, creates the one whose Option matches its first
// argument (-oc by default) with a shutdown event, runs until Ctrl+C sets that event, then disposes it.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Threading;
using NationalInstruments.Skyline.MessageBus;

namespace OpcClientHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string option = args.Length > 0 ? args[0] : "-oc";
            ManagedServiceBase.ConfigurationFilePath = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "opcclient.config.json");

            using (ManualResetEvent shutdownEvent = new ManualResetEvent(false))
            {
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    shutdownEvent.Set();
                };

                ManagedServiceBase service;
                try
                {
                    service = CreateService(option, shutdownEvent);
                }
                catch (Exception exception)
                {
                    Console.Error.WriteLine("The service did not start: {0}", exception.GetBaseException().Message);
                    return 1;
                }
                if (service == null)
                {
                    Console.Error.WriteLine("No service with the option {0}.", option);
                    return 2;
                }

                Console.WriteLine("Service started. Press Ctrl+C to stop.");
                shutdownEvent.WaitOne();
                service.Dispose();
                Console.WriteLine("Service stopped.");
                return 0;
            }
        }

        /// <summary>
        /// Creates the exported service whose Option metadata matches, composed with the shutdown
        /// event; null when no service has that option.
        /// </summary>
        public static ManagedServiceBase CreateService(string option, ManualResetEvent shutdownEvent)
        {
            DirectoryCatalog catalog = new DirectoryCatalog(AppContext.BaseDirectory, "NationalInstruments.Skyline.*.dll");
            CompositionContainer container = new CompositionContainer(catalog);
            container.ComposeExportedValue(shutdownEvent);
            Lazy<ManagedServiceBase, IDictionary<string, object>> export = container
                .GetExports<ManagedServiceBase, IDictionary<string, object>>()
                .FirstOrDefault(x => x.Metadata.TryGetValue("Option", out object value) && option.Equals(value));
            return export?.Value;
        }
    }
}
