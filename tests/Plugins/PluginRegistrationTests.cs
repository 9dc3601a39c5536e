using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autofac;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using PluginHost;
using Xunit;

namespace Tests.Plugins
{
    public class PluginRegistrationTests
    {
        /// <summary>
        /// The plug-in host with the named plug-in assemblies of the test's folder loaded, as the
        /// example loads them.
        /// </summary>
        internal static ClientPluginHost Load(params string[] assemblyFileNames)
        {
            // TextWriter.Null discards whatever the host writes.
            var host = new ClientPluginHost(TextWriter.Null);
            foreach (var name in assemblyFileNames)
                host.Load(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, name)));
            return host;
        }

        [Fact]
        public void The_Acrobat_and_Inventor_plugins_register_their_document_retrievers()
        {
            var host = Load("Plugins.Acrobat.dll", "Plugins.AutoDeskInventor.dll");

            // The retrievers resolve in the order their assemblies were loaded.
            Assert.Equal(new[] { typeof(global::Plugins.Acrobat.DocumentProvider), typeof(global::Plugins.AutoDeskInventor.DocumentRetriever) },
                host.Container.Resolve<IEnumerable<IDocumentRetreiver>>().Select(r => r.GetType()));
        }
    }
}
