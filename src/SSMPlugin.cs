/*
 * MEF-exported plug-in that mirrors the layout's sensors, monitoring volumes and robots into
 * static lists and keeps the native SSM library in step with them. Initialize starts the library,
 * wraps the components already in the world and subscribes to world and simulation events; later
 * additions, removals, starts, stops and steps then run through those handlers. All state is
 * static and is shared through the accessors and Instance, which the constructor sets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;

using Caliburn.Micro;
using VisualComponents.Create3D;
using VisualComponents.UX.Shared;

namespace ZALDETOR
{
    [Export(typeof(IPlugin))]
    public class SSMPlugin : IPlugin
    {
        /// <summary>
        /// Current settings: passed by ref to SSM.Init and copied to every robot by SetSSMParams.
        /// </summary>
        private static SSMParams m_ssmParams = SSMParams.Default();
        private static readonly List<CASrobot> m_robots = new List<CASrobot>();
        private static readonly List<CASsensor> m_sensors = new List<CASsensor>();
        private static readonly List<CASmonitoringVolume> m_volumes = new List<CASmonitoringVolume>();
        private static bool m_ssmNeedsUpdate = false;
        /// <summary>
        /// True only while the setter of SSMNeedsUpdate runs its immediate pass over the robots.
        /// </summary>
        private static bool m_updating = false;

        private readonly IApplication m_application;

        public static SSMPlugin Instance { get; private set; }

        [ImportingConstructor]
        public SSMPlugin([Import] IApplication application)
        {
            m_application = application;
            Instance = this;
        }

        /// <summary>
        /// Returns a copy, so callers can loop over it while handlers add or remove components;
        /// Sensors and Volumes do the same.
        /// </summary>
        public static IEnumerable<CASrobot> Robots()
        {
            return m_robots.ToArray();
        }

        public static IEnumerable<CASsensor> Sensors()
        {
            return m_sensors.ToArray();
        }

        public static IEnumerable<CASmonitoringVolume> Volumes()
        {
            return m_volumes.ToArray();
        }

        public static void AppendMessage(string message)
        {
            // Calls through IoC.GetInstance, which has to be set before the first message is sent.
            IoC.Get<IMessageService>().AppendMessage(CASdefines.msPrefix + message);
        }

        /// <summary>
        /// Set: every robot's SSM is updated, at the next tick while the simulation runs, else at once.
        /// </summary>
        public static bool SSMNeedsUpdate
        {
            get
            {
                return m_ssmNeedsUpdate;
            }
            set
            {
                m_ssmNeedsUpdate = value;
                // Updates at once only when the constructor has set Instance and no simulation is
                // running; while one runs, the flag stays set until SimulationStep clears it.
                if (value && !m_updating && Instance != null && !Instance.m_application.Simulation.IsRunning)
                {
                    m_updating = true;
                    try
                    {
                        // Cleared before the loop, so a robot that asks for an update during this
                        // pass leaves the flag set rather than starting a nested pass.
                        m_ssmNeedsUpdate = false;
                        foreach (CASrobot robot in Robots())
                            robot.UpdateSSM();
                    }
                    finally
                    {
                        m_updating = false;
                    }
                }
            }
        }

        public static SSMParams GetSSMParams()
        {
            return m_ssmParams;
        }

        public static void SetSSMParams(SSMParams ssmParams)
        {
            m_ssmParams = ssmParams;
            foreach (CASrobot robot in Robots())
                SSM.SetParams(robot.RobotName, ref ssmParams);
            SSMNeedsUpdate = true;
        }

        public void Initialize()
        {
            SSM.SetPath(CAShelper.Path);
            SSM.Init(ref m_ssmParams);
            SSM.CreateDebugConsole("ZALDETOR");

            // sensors first: the robots list them, volumes next: the robots check them
            foreach (ISimComponent component in m_application.World.Components.OrderBy(c =>
                c.GetProperty(CASdefines.isSensor) != null ? 0 : c.GetProperty(CASdefines.isMonitoringVolume) != null ? 1 : 2))
                AddComponent(component);

            // Handlers are attached after the loop, so the existing components are added once and
            // not again through ComponentAdded.
            m_application.World.ComponentAdded += (sender, e) => AddComponent(e.Component);
            m_application.World.ComponentRemoving += (sender, e) => RemoveComponent(e.Component);

            ISimulation simulation = m_application.Simulation;
            simulation.SimulationStarted += (sender, e) => SetSimulationRunning(true);
            simulation.SimulationStopped += (sender, e) => SetSimulationRunning(false);
            simulation.SimulationStep += (sender, e) => SimulationStep(simulation.Elapsed);
        }

        public void Exit()
        {
            SSM.DestroyDebugConsole();
            SSM.Done();
            // The lists are static and outlive this instance; clearing them lets a later
            // Initialize rebuild them from the world.
            m_robots.Clear();
            m_sensors.Clear();
            m_volumes.Clear();
        }

        public void ExportScene(string filename)
        {
            // Doubles are written with the invariant culture, so they use a point as decimal
            // separator; robots, sensors and volumes follow the settings in that order.
            string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n";
            xml += "<zaldetor>\n";
            xml += "  <settings>\n";
            xml += "    <v_human>" + m_ssmParams.v_human.ToString(CultureInfo.InvariantCulture) + "</v_human>\n";
            xml += "    <bcCoefficient>" + m_ssmParams.bcCoefficient.ToString(CultureInfo.InvariantCulture) + "</bcCoefficient>\n";
            xml += "    <samplingAngle>" + m_ssmParams.samplingAngle.ToString(CultureInfo.InvariantCulture) + "</samplingAngle>\n";
            xml += "    <precision>" + m_ssmParams.precision.ToString(CultureInfo.InvariantCulture) + "</precision>\n";
            xml += "    <resolution2D>" + m_ssmParams.resolution2D.ToString() + "</resolution2D>\n";
            xml += "    <resolution3D>" + m_ssmParams.resolution3D.ToString() + "</resolution3D>\n";
            xml += "  </settings>\n";
            foreach (CASrobot robot in Robots())
                xml += robot.ToXml("  ");
            foreach (CASsensor sensor in Sensors())
                xml += sensor.ToXml("  ");
            foreach (CASmonitoringVolume volume in Volumes())
                xml += volume.ToXml("  ");
            xml += "</zaldetor>\n";

            File.WriteAllText(filename, xml);
            AppendMessage("exported scene " + filename);
        }

        private void AddComponent(ISimComponent component)
        {
            // The first match decides the kind: the sensor marker, then the monitoring-volume
            // marker, then having a robot; any other component is ignored.
            if (component.GetProperty(CASdefines.isSensor) != null)
            {
                m_sensors.Add(new CASsensor(component));
                UpdateAllowedSensorNames();
            }
            else if (component.GetProperty(CASdefines.isMonitoringVolume) != null)
            {
                m_volumes.Add(new CASmonitoringVolume(component));
            }
            else if (component.GetRobot() != null)
            {
                CASrobot robot = new CASrobot(component);
                // A robot added while the simulation runs takes the current running state instead
                // of waiting for the next start or stop event.
                robot.SimulationIsRunning = m_application.Simulation.IsRunning;
                m_robots.Add(robot);
                robot.UpdateAllowedSensorNames(false);
            }
        }

        private void RemoveComponent(ISimComponent component)
        {
            // The component is looked for in all three lists; a robot is also removed from SSM
            // under its name.
            CASrobot robot = m_robots.Find(r => r.m_component == component);
            if (robot != null)
            {
                m_robots.Remove(robot);
                SSM.RemoveRobot(robot.RobotName);
            }
            m_volumes.RemoveAll(v => v.Component == component);
            // The robots' allowed sensor names are refreshed only when a sensor was actually
            // removed.
            if (m_sensors.RemoveAll(s => s.Component == component) > 0)
                UpdateAllowedSensorNames();
        }

        public static void UpdateAllowedSensorNames()
        {
            foreach (CASrobot robot in Robots())
                robot.UpdateAllowedSensorNames(true);
        }

        private static void SetSimulationRunning(bool running)
        {
            foreach (CASrobot robot in Robots())
                robot.SimulationIsRunning = running;
        }

        private static void SimulationStep(double elapsed)
        {
            // A pending request is dropped because this step updates every robot anyway.
            m_ssmNeedsUpdate = false;
            foreach (CASrobot robot in Robots())
            {
                // Each robot gets its joint states for this time before its SSM update.
                robot.UpdateJointStates(elapsed);
                robot.UpdateSSM();
            }
        }
    }
}
