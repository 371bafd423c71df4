using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Reflection;
using Caliburn.Micro;
using VisualComponents.Create3D;
using VisualComponents.UX.Shared;

namespace ZALDETOR.HostExample
{
    /// <summary>
    /// Does the host's part: composes the plug-in through MEF as Visual Components does, starts it
    /// and works a small layout through it. Usage: HostExample.exe [scene.asa]
    /// </summary>
    public class Program
    {
        public class ConsoleMessages : IMessageService
        {
            public void AppendMessage(string message)
            {
                Console.WriteLine(message);
            }
        }

        /// <summary>
        /// Composes the plug-in's IPlugin exports with the host's services, as the host does.
        /// </summary>
        public static IPlugin[] Compose(IApplication application, IMessageService messages)
        {
            // WPF does not run here: the plug-in's WPF parts (the ribbon) cannot load, so the catalog
            // holds the types that export IPlugin
            Type[] types;
            try
            {
                types = typeof(SSMPlugin).Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(type => type != null).ToArray();
            }
            var catalog = new TypeCatalog(types.Where(type => type.GetCustomAttributes(typeof(ExportAttribute), false)
                .Cast<ExportAttribute>().Any(export => export.ContractType == typeof(IPlugin))));
            var container = new CompositionContainer(catalog);
            container.ComposeExportedValue<IApplication>(application);
            container.ComposeExportedValue<IMessageService>(messages);
            IoC.GetInstance = (type, key) => container.GetExportedValues<object>(key ?? AttributedModelServices.GetContractName(type)).FirstOrDefault();
            return container.GetExportedValues<IPlugin>().ToArray();
        }

        public static int Main(string[] args)
        {
            string asaFile = args.Length > 0 ? args[0] : "scene.asa";
            Layout layout = new Layout();

            IPlugin[] plugins = Compose(layout.Application, new ConsoleMessages());
            foreach (IPlugin plugin in plugins)
                plugin.Initialize();

            // the user draws the monitoring volume and switches SSM on for the robot
            layout.Volume.GetProperty(CASdefines.monitoringVolumeSize).Value = new Vector3(1000, 1000, 1000);
            layout.Robot.GetProperty(CASdefines.ssmActive).Value = true;
            layout.Robot.GetProperty(CASdefines.sensorName).Value = layout.Sensor.Name;
            layout.Joints[0].Value = 30.0;

            // simulation: the second joint moves 3 degrees every 0.1 s
            layout.Simulation.Start();
            for (int i = 0; i < 5; i++)
            {
                layout.Joints[1].Value += 3.0;
                layout.Simulation.Step(0.1);
            }
            layout.Simulation.Stop();

            Console.WriteLine("Monitoring volume '" + layout.Volume.Name + "': " + SSMPlugin.Volumes().First().State);
            SSMPlugin.Instance.ExportScene(asaFile);

            foreach (IPlugin plugin in plugins)
                plugin.Exit();
            return 0;
        }
    }
}
