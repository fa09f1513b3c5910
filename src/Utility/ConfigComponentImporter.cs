/*
 * Discovers plugin configuration components with MEF from a fixed Plugins folder under the shared
 * program files directory, and adds a view model for each one to a WPF composite collection.
 * LoadDynamicComponents builds a fresh importer on every call, and the importer's constructor
 * fills the imports. The results are then split by interface: Windows-service components and
 * generic components each get their own view model type, and Skyline-service components are
 * skipped.
 */
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Windows.Data;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.ViewModels;
using NationalInstruments.Skyline.SystemLinkServerConfigPluginLibrary;

namespace NationalInstruments.Skyline.ServerConfigurator.Utility
{
    public class ConfigComponentImporter
    {
        private ConfigComponentImporter()
        {
            string pluginDirectory =
                Path.Combine(SkylinePathConstants.SharedProgramFilesDirectory, "Skyline", "SystemLinkServerConfig",
                    "Plugins");
            // Without the folder no composition happens, so ConfigComponents stays null and
            // LoadDynamicComponents adds nothing.
            if (Directory.Exists(pluginDirectory))
            {
                var directoryCatalog = new DirectoryCatalog(pluginDirectory);
                var container = new CompositionContainer(directoryCatalog);
                container.ComposeParts(this);
            }
        }

        /// <summary>
        /// ComposeParts fills this with every IDynamicConfigComponent export found in the catalog's
        /// assemblies.
        /// </summary>
        [ImportMany]
        private IDynamicConfigComponent[] ConfigComponents { get; set; }

        public static void LoadDynamicComponents(CompositeCollection componentCollection, ITroubleshootingComponentViewModel troubleshooting)
        {
            var importer = new ConfigComponentImporter();
            if (importer.ConfigComponents == null)
            {
                return;
            }
            foreach (IDynamicConfigComponent importedComponent in importer.ConfigComponents)
            {
                if (importedComponent is IDynamicWinServiceConfigComponent winServiceImportedComponent)
                {
                    componentCollection.Add(new DynamicWinServiceComponentViewModel(importedComponent, winServiceImportedComponent.ServiceName, troubleshooting));
                }
                else
                {
                    // Components implementing IDynamicSkylineServiceComponent get no view model
                    // here.
                    if (!(importedComponent is IDynamicSkylineServiceComponent))
                    {
                        componentCollection.Add(new DynamicComponentViewModel(importedComponent, true));
                    }
                }
            }
        }
    }
}
