/*
 * Builds a fixed scene in the constructor and adds it to the application's world: a robot with a
 * chain of six rotating links, a gripper hung on the last link, a light-curtain sensor and a
 * monitoring volume. The public fields hold these objects so Program.Main can set their
 * properties, move joints and step the simulation after the plug-ins are initialized.
 */
using System;
using System.Collections.Generic;
using VisualComponents.Create3D;

namespace ZALDETOR.HostExample
{
    /// <summary>
    /// The host's part: a small layout in the Visual Components stand-in, as if loaded from a file.
    /// </summary>
    public class Layout
    {
        /// <summary>
        /// The World and Simulation properties below read from this instance, so it must be built
        /// before the constructor body runs.
        /// </summary>
        public Application Application = new Application();
        public SimComponent Robot;
        public SimComponent Gripper;
        public SimComponent Sensor;
        public SimComponent Volume;
        public List<Joint> Joints = new List<Joint>();

        /// <summary>
        /// The cast throws InvalidCastException if Application.World is not the concrete World
        /// type.
        /// </summary>
        public World World { get { return (World)Application.World; } }

        public Simulation Simulation { get { return (Simulation)Application.Simulation; } }

        public Layout()
        {
            // six-axis robot: reach 1200 mm, max. payload 10 kg
            Robot = new SimComponent("Robot");
            Robot.BoundBox = new BoundBox(new Vector3(-150, -150, 0), new Vector3(150, 150, 300));
            Robot.ComponentMetadata = new ComponentMetadata() { Reach = 1200.0, MaxPayload = 10.0 };
            ((IProperty<string>)Robot.GetProperty("BOMname")).Value = "ZR-6";

            // Entry i of axes and offsets belongs to link J(i+1); the loop reads both arrays up to
            // index 5, so each must keep six entries.
            JointAxis[] axes = { JointAxis.Z, JointAxis.Y, JointAxis.Y, JointAxis.X, JointAxis.Y, JointAxis.X };
            Vector3[] offsets = { new Vector3(0, 0, 300), new Vector3(100, 0, 200), new Vector3(0, 0, 500),
                                  new Vector3(100, 0, 100), new Vector3(400, 0, 0), new Vector3(100, 0, 0) };
            // Walks down the chain: each new link is parented to the one made before it, starting
            // at the robot component.
            SimNode parent = Robot;
            for (int i = 0; i < 6; i++)
            {
                Dof dof = new Dof(JointType.Rotational, axes[i]);
                SimNode link = new SimNode("J" + (i + 1)) { Dof = dof, Parent = parent };
                Matrix offset = new Matrix();
                offset.SetP(offsets[i]);
                link.TransformationInReference = offset;
                // The box reaches toward the next link's offset; for J1 that is (100, 0, 200),
                // giving a box from (-60, -60, -60) to (160, 60, 260), while J6 has no next link
                // and uses a fresh Vector3() instead.
                Vector3 next = i < 5 ? offsets[i + 1] : new Vector3();
                link.BoundBox = new BoundBox(new Vector3(-60, -60, -60), next + new Vector3(60, 60, 60));
                // Every joint gets the same three numbers and takes its name from its link.
                Joints.Add(new Joint(link.Name, dof, -170.0, 170.0, 180.0));
                parent = link;
            }
            // The controller gets its own list built from Joints, so adding to Joints later does
            // not add to the controller's list.
            Robot.Robot = new Robot(new ServoController(new List<IJoint>(Joints)));
            // After the loop parent is J6, so the tool interface sits on the last link.
            new Behavior("Tool", BehaviorType.OneToOneInterface, parent);
            World.Add(Robot);

            // gripper of 2 kg attached to the robot's tool interface
            Gripper = new SimComponent("Gripper");
            Gripper.BoundBox = new BoundBox(new Vector3(0, -50, -50), new Vector3(150, 50, 50));
            ((IProperty<double>)Gripper.CreateProperty(typeof(double), PropertyConstraintType.None, "Mass")).Value = 2000.0;
            World.Add(Gripper);
            // Hung under J6, the gripper follows the whole chain.
            Gripper.Parent = parent;

            // sensor: C = 128 mm, Z_S = 100 mm, T_R = 0.1 s
            Sensor = new SimComponent("Light Curtain");
            // The plug-in finds the sensor through these CASdefines properties, and Program.Main
            // points the robot's sensorName property at this component's name.
            Sensor.CreateProperty(typeof(bool), PropertyConstraintType.None, CASdefines.isSensor).Value = true;
            Sensor.CreateProperty(typeof(double), PropertyConstraintType.MinMax, CASdefines.sensorC).Value = 128.0;
            Sensor.CreateProperty(typeof(double), PropertyConstraintType.MinMax, CASdefines.sensorZ_S).Value = 100.0;
            Sensor.CreateProperty(typeof(double), PropertyConstraintType.MinMax, CASdefines.sensorT_R).Value = 0.1;
            World.Add(Sensor);

            // monitoring volume 1.5 m in front of the robot
            Volume = new SimComponent("Fence Zone");
            // No size is set here; Program.Main sets monitoringVolumeSize only after the plug-ins
            // are initialized.
            Volume.CreateProperty(typeof(bool), PropertyConstraintType.None, CASdefines.isMonitoringVolume).Value = true;
            Volume.CreateProperty(typeof(string), PropertyConstraintType.Options, CASdefines.monitoringVolumeModeControl).Value = CASdefines.monitoringVolumeModeSafetyspace;
            Matrix position = new Matrix();
            position.SetP(new Vector3(1500, 0, 0));
            Volume.TransformationInReference = position;
            World.Add(Volume);
        }
    }
}
