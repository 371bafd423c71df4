/*
 * Drives the plug-in end to end through a Host, which builds the example layout and starts the
 * plug-in. Each test changes component properties, joints, transformations or the simulation. It
 * then checks what reaches the SSM calls and what appears in the drawn contour and volume nodes,
 * the host's messages, the exported XML and the URDF. Settings that a test changes through
 * SSMPlugin are put back in a finally block.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using VisualComponents.Create3D;
using Xunit;

namespace ZALDETOR.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// √(150² + 50² + 50²) ≈ 165.83, the distance of that corner from its origin. The expected
        /// contour radii add it to the 1200 mm reach when the gripper is mounted.
        /// </summary>
        private const double ToolExtent = 165.83; // corner (150, 50, 50) of the gripper, mm

        /// <summary>Runs the action as on a system whose regional settings use a decimal comma.</summary>
        private static void WithDecimalComma(Action action)
        {
            // The culture is saved and restored in finally, so a failing assertion inside cannot
            // leave later tests on a decimal comma. Under de-DE, 1.6 formats as "1,6", so the
            // asserts that expect dots prove the output does not follow the current culture.
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                action();
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void StartWrapsTheComponentsPresentAndAddedAndLetsRemovedOnesGo()
        {
            // The sensor and the volume of the layout already exist before the start and are
            // expected to be wrapped once the Host constructor has run Initialize.
            using (var host = new Host())
            {
                Assert.Single(SSMPlugin.Robots());
                Assert.Same(host.Sensor, SSMPlugin.Sensors().Single().Component);
                Assert.Same(host.Volume, SSMPlugin.Volumes().Single().Component);

                // A component counts as a sensor through its isSensor property. Adding it to the
                // world must put its name into the robot's sensor choices just before the closing
                // custom entry, and deleting it must take the name out again.
                var scanner = new SimComponent("Scanner");
                scanner.CreateProperty(typeof(bool), PropertyConstraintType.None, CASdefines.isSensor).Value = true;
                host.World.Add(scanner);
                var sensorNames = ((IProperty<string>)host.Robot.GetProperty(CASdefines.sensorName)).AllowedValues;
                Assert.Equal(new[] { "<default>", "Light Curtain", "Scanner", "<custom>" }, sensorNames.Select(v => v.Value));

                scanner.Delete();
                Assert.Equal(new[] { "<default>", "Light Curtain", "<custom>" }, sensorNames.Select(v => v.Value));

                // With SSM on, the robot is registered under its name. Deleting the robot must
                // both drop its wrapper and unregister it from SSM.
                host.Set(host.Robot, CASdefines.ssmActive, true);
                Assert.True(SSM.ExistsRobot("Robot"));
                host.Robot.Delete();
                Assert.Empty(SSMPlugin.Robots());
                Assert.False(SSM.ExistsRobot("Robot"));
            }
        }

        [Fact]
        public void SsmOnDrawsTheRobotsContoursAndVolumesAndOffRemovesThem()
        {
            using (var host = new Host())
            {
                // Switching on must register the robot, write its URDF into the urdf property and
                // draw the contour and volume nodes.
                host.Set(host.Robot, CASdefines.ssmActive, true);

                Assert.Contains("[ZALDETOR] SSM initialized for robot Robot of type ZR-6", host.Messages);
                Assert.StartsWith("<robot name='ZR-6'>", host.Get<string>(host.Robot, CASdefines.urdf));
                // Robot.FindNode only walks the robot's own nodes, so each drawn node must lie
                // inside the robot component, directly below one ZALDETOR node.
                foreach (string name in new[] { CASdefines.safetyContour, CASdefines.safetyContourSensor, CASdefines.safetyContourAccumulated,
                                                CASdefines.safetyContourSensorAccumulated, CASdefines.safetyVolume, CASdefines.collisionVolume })
                    Assert.Same(host.Node("ZALDETOR"), host.Node(name).Parent);
                // The last argument is a precision of 0 decimal places: the radius must round to
                // 1200 + 165.83, the reach plus the gripper.
                Assert.Equal(1200.0 + ToolExtent, host.ContourRadius(CASdefines.safetyContour), 0);

                host.Robot.Name = "Robot 2"; // renamed while on: SSM holds it under the new name only
                Assert.False(SSM.ExistsRobot("Robot"));
                Assert.True(SSM.ExistsRobot("Robot 2"));

                // Off must remove the whole ZALDETOR subtree, so FindNode returns null, and must
                // unregister the robot under its current name.
                host.Set(host.Robot, CASdefines.ssmActive, false);
                Assert.Null(host.Node("ZALDETOR"));
                Assert.False(SSM.ExistsRobot("Robot 2"));
            }
        }

        [Fact]
        public void VisualisationsShowAndHideTheirNodes()
        {
            using (var host = new Host())
            {
                host.Set(host.Robot, CASdefines.ssmActive, true);
                // Right after switching on, the current safety volume is hidden until its show
                // flag is set.
                Assert.False(host.Node(CASdefines.safetyVolume).IsVisible);

                host.Set(host.Robot, CASdefines.showCurrentSafetyVolume, true);
                host.Set(host.Robot, CASdefines.showCollisionVolume, true);
                foreach (string name in new[] { CASdefines.safetyVolume, CASdefines.collisionVolume })
                {
                    Assert.True(host.Node(name).IsVisible);
                    // Each shown volume must carry triangle geometry in its single geometry
                    // feature, not just an empty node.
                    var triangles = (TriangleSet)host.Node(name).Features.OfType<IGeometryFeature>().Single().Geometry.GeometrySets[0];
                    Assert.NotEmpty(triangles.Triangles);
                }

                // Turning off the current and the accumulated area flags hides both the plain and
                // the sensor variant of each contour.
                host.Set(host.Robot, CASdefines.showCurrentSafetyArea, false);
                host.Set(host.Robot, CASdefines.showAccumulatedSafetyArea, false);
                foreach (string name in new[] { CASdefines.safetyContour, CASdefines.safetyContourSensor,
                                                CASdefines.safetyContourAccumulated, CASdefines.safetyContourSensorAccumulated })
                    Assert.False(host.Node(name).IsVisible);
            }
        }

        [Fact]
        public void PayloadStaysLockedWithoutLicenceSetsThePercentageAndToolsAreTracked()
        {
            // a layout saved with a payload of 5 kg for the robot of 10 kg
            using (var host = new Host(layout =>
                layout.Robot.CreateProperty(typeof(double), PropertyConstraintType.None, CASdefines.payload).Value = 5000.0))
            {
                host.Set(host.Robot, CASdefines.ssmActive, true);

                // Without a valid licence, automatic payload stays off and both payload properties
                // are locked in every mode, yet the stored 5000 g is still used.
                Assert.False(SSM.LicenseValid());
                Assert.False(host.Get<bool>(host.Robot, CASdefines.payloadAuto));
                foreach (string name in new[] { CASdefines.payloadAuto, CASdefines.payload })
                {
                    var property = (IComponentProperty)host.Robot.GetProperty(name);
                    Assert.False(property.IsEditableWhenConnected || property.IsEditableWhenDisconnected || property.IsEditableDuringSimulation);
                }
                Assert.Equal(10000.0, ((IProperty<double>)host.Robot.GetProperty(CASdefines.payload)).AllowedMaximum); // 10 kg in g
                // Reads the private m_robotParams by reflection, so renaming that field breaks
                // this test. pay 50 is the stored 5000 g as a percentage of the 10000 g maximum.
                var robotParams = (RobotParams)typeof(CASrobot).GetField("m_robotParams", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host.CASrobot);
                Assert.Equal(50, robotParams.pay);

                // Detaching the gripper raises ParentChanged on it. The plug-in must take that as
                // a removed payload and shrink the contour to the bare 1200 mm.
                host.Gripper.Parent = null;
                Assert.Contains("[ZALDETOR] Payload removed: Gripper", host.Messages);
                Assert.Equal(1200.0, host.ContourRadius(CASdefines.safetyContour), 0);

                // Reattaching the gripper under J6 raises ChildAdded on J6, and the tool's extent
                // must return to the contour.
                host.Gripper.Parent = host.Node("J6");
                Assert.Contains("[ZALDETOR] Payload added: Gripper", host.Messages);
                Assert.Equal(1200.0 + ToolExtent, host.ContourRadius(CASdefines.safetyContour), 0);
            }
        }

        [Fact]
        public void MovesReachSsmAndSimulationTicksAccumulateTheContours()
        {
            using (var host = new Host())
            {
                // The 1000 mm volume at its default place starts violated; the last part of the
                // test moves the robot away from it.
                host.Set(host.Volume, CASdefines.monitoringVolumeSize, new Vector3(1000, 1000, 1000));
                host.Set(host.Robot, CASdefines.ssmActive, true);
                // With a sensor chosen, stoppedRadius is the sensor contour's radius with every
                // joint at rest, the baseline for the growth checks below.
                host.Set(host.Robot, CASdefines.sensorName, "Light Curtain");
                double stoppedRadius = host.ContourRadius(CASdefines.safetyContourSensor);

                // joint moved while stopped: position in rad, no velocity
                host.Joints[0].Value = 30.0;
                // 30 degrees must reach SSM as 30 × π / 180 = π / 6 rad. Outside a running
                // simulation no velocity is derived.
                JointState j1 = SSM.GetJoints("Robot")[0];
                Assert.Equal(Math.PI / 6.0, j1.position, 6);
                Assert.Equal(0.0, j1.velocity);

                // ticks: 3 degrees per 0.1 s
                host.Simulation.Start();
                // Each step moves the second joint by 3 degrees in 0.1 s: 30 °/s = π / 6 rad/s,
                // the velocity expected afterwards.
                for (int i = 0; i < 3; i++)
                {
                    host.Joints[1].Value += 3.0;
                    host.Simulation.Step(0.1);
                }
                Assert.Equal(Math.PI / 6.0, SSM.GetJoints("Robot")[1].velocity, 6);
                Assert.True(host.ContourRadius(CASdefines.safetyContourSensor) > stoppedRadius);
                // While the joint moves, the accumulated contour must be as wide as the current
                // one, and each step writes one accumulated-area size message, three in all.
                Assert.Equal(host.ContourRadius(CASdefines.safetyContourSensor), host.ContourRadius(CASdefines.safetyContourSensorAccumulated), 0);
                Assert.Equal(3, host.Messages.Count(m => m.StartsWith("[ZALDETOR] Size of accumulated area: ")));

                // a tick without a move: the speed falls, the accumulated contour keeps its extent
                host.Simulation.Step(0.1);
                // A step without a change of position gives velocity 0, so the current contour
                // shrinks back to the stopped radius. The accumulated contour must keep more than
                // 1 mm beyond it.
                Assert.Equal(0.0, SSM.GetJoints("Robot")[1].velocity);
                Assert.Equal(stoppedRadius, host.ContourRadius(CASdefines.safetyContourSensor), 0);
                Assert.True(host.ContourRadius(CASdefines.safetyContourSensorAccumulated) > stoppedRadius + 1.0);
                host.Simulation.Stop();

                // robot moved away from the monitoring volume
                Assert.Equal(MonitoringState.STATE_VIOLATED, SSMPlugin.Volumes().Single().State);
                Matrix far = new Matrix();
                far.SetP(new Vector3(-5000, 0, 0));
                // Moving the robot rather than the volume must also update the volume's state,
                // which is OK with the robot 5000 mm away.
                host.Robot.TransformationInReference = far;
                Assert.Equal(MonitoringState.STATE_OK, SSMPlugin.Volumes().Single().State);
            }
        }

        [Fact]
        public void ClearEmptiesTheAccumulatedContoursAndResetsTheVolumesStates()
        {
            using (var host = new Host())
            {
                host.Set(host.Robot, CASdefines.ssmActive, true);
                host.Set(host.Volume, CASdefines.monitoringVolumeSize, new Vector3(1000, 1000, 1000));
                // One simulation step is enough to fill the accumulated contour. That leaves the
                // nearby volume's accumulated state violated.
                host.Simulation.Start();
                host.Simulation.Step(0.1);
                host.Simulation.Stop();
                Assert.NotEmpty(Contour.GetContour(host.Node(CASdefines.safetyContourAccumulated)));
                var volume = SSMPlugin.Volumes().Single();
                Assert.Equal(MonitoringState.STATE_VIOLATED, volume.StateAccumulated);

                // Moving the volume away does not reset its accumulated state, which stays
                // violated until the accumulated contours are cleared.
                Matrix far = new Matrix();
                far.SetP(new Vector3(5000, 0, 0));
                host.Volume.TransformationInReference = far;
                Assert.Equal(MonitoringState.STATE_VIOLATED, volume.StateAccumulated);

                ((ButtonProperty)host.Robot.GetProperty(CASdefines.clearButton)).Click();
                // Click stands in for pressing the robot's clear button. It must empty both
                // accumulated contours and set both of the volume's states, the accumulated and
                // the current one, to OK.
                Assert.Empty(Contour.GetContour(host.Node(CASdefines.safetyContourAccumulated)));
                Assert.Empty(Contour.GetContour(host.Node(CASdefines.safetyContourSensorAccumulated)));
                Assert.Equal(MonitoringState.STATE_OK, volume.StateAccumulated);
                Assert.Equal(MonitoringState.STATE_OK, volume.State);
            }
        }

        [Fact]
        public void ChangedSettingsReachSsmAndTheContours()
        {
            using (var host = new Host())
            {
                // The defaults are the human speed in m/s, the coefficient, the sampling angle
                // converted to degrees and rounded to 6 places, the precision scaled by 1000, and
                // the two resolutions.
                SSMParams defaults = SSMPlugin.GetSSMParams();
                Assert.Equal(new object[] { 1.6, 1.0, 15.0, 1.0, 36, 2 }, new object[] { defaults.v_human, defaults.bcCoefficient,
                    Math.Round(CAShelper.Rad2Deg(defaults.samplingAngle), 6), defaults.precision * 1000.0, defaults.resolution2D, defaults.resolution3D });

                host.Set(host.Robot, CASdefines.ssmActive, true);
                host.Set(host.Robot, CASdefines.sensorName, "Light Curtain");
                double radius = host.ContourRadius(CASdefines.safetyContourSensor);
                // The finally block puts the defaults back, so a failing assertion cannot leave
                // the faster human speed for tests that run later.
                try
                {
                    SSMParams faster = defaults;
                    faster.v_human = 2.6;
                    SSMPlugin.SetSSMParams(faster);
                    Assert.Equal(radius + 100.0, host.ContourRadius(CASdefines.safetyContourSensor), 0); // 1 m/s more during T_R = 0.1 s
                    // Turning SSM off and on again must keep the changed speed rather than fall
                    // back to the default.
                    host.Set(host.Robot, CASdefines.ssmActive, false);
                    host.Set(host.Robot, CASdefines.ssmActive, true); // switched on after the change
                    Assert.Equal(radius + 100.0, host.ContourRadius(CASdefines.safetyContourSensor), 0);
                }
                finally
                {
                    SSMPlugin.SetSSMParams(defaults);
                }
            }
        }

        [Fact]
        public void ExportWritesSettingsRobotSensorAndVolumeAsOneXmlDocument()
        {
            // GetTempFileName creates the file that the scene is exported to. The file is read
            // back after the host is disposed and then deleted.
            string file = Path.GetTempFileName();
            WithDecimalComma(() =>
            {
                using (var host = new Host())
                {
                    host.Set(host.Robot, CASdefines.ssmActive, true);
                    host.Set(host.Volume, CASdefines.monitoringVolumeSize, new Vector3(1000, 1000, 1000));
                    // The export runs under a decimal comma, so every number checked below must
                    // still carry a dot.
                    SSMPlugin.Instance.ExportScene(file);
                }
            });
            XElement scene = XDocument.Load(file).Root;
            File.Delete(file);

            Assert.Equal("1.6", scene.Element("settings").Element("v_human").Value);
            Assert.Equal("Robot", scene.Element("robot").Element("name").Value);
            // The 1200 mm reach is written in metres, as 1.2.
            Assert.Equal("1.2", scene.Element("robot").Element("maxExtension").Value);
            Assert.Equal("ZR-6", scene.Element("robot").Element("urdf").Element("robot").Attribute("name").Value);
            Assert.Equal(6, scene.Element("robot").Element("joints").Elements("joint").Count());
            // The last line of the tool's geometry holds the gripper corner (150, 50, 50) mm in
            // metres.
            Assert.Equal("0.15 0.05 0.05", scene.Element("robot").Element("tools").Element("tool").Element("geometry").Value.Trim().Split('\n').Last().Trim());
            Assert.Equal("0.1", scene.Element("sensor").Element("T_R").Value);
            Assert.Equal("Safetyspace", scene.Element("monitoringVolume").Element("mode").Value);
            // The 1000 mm box gives eight non-empty lines of points, as many as a box has corners,
            // with no comma in any of them.
            Assert.Equal(8, scene.Element("monitoringVolume").Element("points").Value.Split('\n').Count(l => l.Trim().Length > 0));
            Assert.DoesNotContain(",", scene.Element("monitoringVolume").Element("points").Value);
        }

        [Fact]
        public void UrdfIsMadeFromTheRobotInRadiansWithoutTheJointsOwnMotion()
        {
            using (var host = new Host())
            {
                // J1 is turned by 30 degrees, yet its origin must show rpy 0 0 0: the URDF takes
                // only the node's own placement, not the motion of its Dof.
                host.Joints[0].Value = 30.0;
                host.Robot.AddChild("Cable1", false); // no joint, though its name ends as J1's does
                XElement urdf = null;
                // The URDF is made under a decimal comma, so "0 0 0.3" and the other values below
                // show that it is written with dots.
                WithDecimalComma(() => urdf = XElement.Parse(host.CASrobot.CreateURDF()));

                // Unlike the exported scene, the URDF gives maxExtension in millimetres.
                Assert.Equal("1200", urdf.Element("maxExtension").Value);
                // The links follow the robot's nodes from the base down to J6, and Cable1 gets no
                // link of its own.
                Assert.Equal(new[] { "Robot", "J1", "J2", "J3", "J4", "J5", "J6" }, urdf.Elements("link").Select(l => l.Attribute("name").Value));
                XElement j1 = urdf.Elements("joint").First();
                Assert.Equal("revolute", j1.Attribute("type").Value);
                // J1's origin is in metres (0.3) and its limits in radians: lower -170 × π / 180
                // and a velocity limit of π rad/s.
                Assert.Equal("0 0 0.3", j1.Element("origin").Attribute("xyz").Value);
                Assert.Equal("0 0 0", j1.Element("origin").Attribute("rpy").Value);
                Assert.Equal(-170.0 * Math.PI / 180.0, double.Parse(j1.Element("limit").Attribute("lower").Value), 9);
                Assert.Equal(Math.PI, double.Parse(j1.Element("limit").Attribute("velocity").Value), 9);
            }

            // a stored URDF gives the maximum payload and extension
            WithDecimalComma(() =>
            {
                // The layout callback runs before Program.Compose and Initialize, so the urdf
                // property already holds a saved robot description when the plug-in starts.
                // MaxPayload and MaxExtension must then come out as its 7.5 and 900.
                using (var host = new Host(layout => layout.Robot.CreateProperty(typeof(string), PropertyConstraintType.None, CASdefines.urdf).Value =
                    "<robot name='ZR-6'>\n    <maxPayload>7.5</maxPayload>\n    <maxExtension>900</maxExtension>\n</robot>\n"))
                {
                    Assert.Equal(7.5, host.CASrobot.MaxPayload);
                    Assert.Equal(900.0, host.CASrobot.MaxExtension);
                }
            });
        }
    }
}
