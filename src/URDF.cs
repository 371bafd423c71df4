using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security;
using VisualComponents.Create3D;

namespace ZALDETOR
{
    /// <summary>
    /// Builds a URDF-like robot description from a scene node tree. Scene millimetres and degrees
    /// become metres and radians, so 250 mm is written as 0.25.
    /// </summary>
    class URDF
    {
        private enum URDFJointType
        {
            Unknown,    // Not valid
            Revolute,
            Continuous,
            Prismatic,
            Floating,
            Planar,
            Fixed
        }

        /// <summary>
        /// Creates an URDF string from an ISimNode and its children.
        /// </summary>
        /// <param name="name">name of the component</param>
        /// <param name="node">the entire node tree</param>
        /// <param name="maxPayload">the maxPayload property</param>
        /// <param name="maxExtension">the maxExtension property</param>
        /// <param name="recursionDepth">the recursionDepth for gathering bounding boxes</param>
        /// <returns></returns>
        public static string Create(string name, ISimNode node, double maxPayload = 0.0, double maxExtension = 0.0, int recursionDepth = 0)
        {
            // The recursion depth must be set before add, because bounding boxes are gathered
            // while adding.
            URDF urdf = new URDF(name, maxPayload, maxExtension);
            urdf.RecursionDepth = recursionDepth;
            urdf.add(node);
            return urdf.str();
        }

        /// <summary>
        /// Initializes a new instance of the URDF class from a robot.
        /// </summary>
        /// <param name="name">The name of the robot</param>
        /// <param name="maxPayload">max payload for the robot</param>
        /// <param name="maxExtension">max extension for the robot</param>
        public URDF(string name, double maxPayload = 0.0, double maxExtension = 0.0)
        {
            this.m_name = name;
            this.m_maxPayload = maxPayload;
            this.m_maxExtension = maxExtension;

            this.m_string = "";
        }

        /// <summary>
        /// Converts the URDF class to a URDF string.
        /// </summary>
        /// <returns>string</returns>
        public string str()
        {
            // SecurityElement.Escape also escapes single quotes, which delimit the attribute
            // values here.
            string s  = "<robot name='" + SecurityElement.Escape(this.m_name) + "'>\n";
            // maxPayload and maxExtension come before the links. MaxPayload and MaxExtension read
            // them back from this string.
            s += "    <maxPayload>" + this.m_maxPayload.ToString(Inv) + "</maxPayload>\n";
            s += "    <maxExtension>" + this.m_maxExtension.ToString(Inv) + "</maxExtension>\n";

            s += this.m_string;
            s += "</robot>\n";

            return s;
        }

        /// <summary>
        /// Add a node to the URDF.
        /// </summary>
        /// <param name="node">the node</param>
        protected void add(ISimNode node)
        {
            // A link is written for the node first. Only children that resolve to a joint get a
            // joint and then their own link, recursively.
            if (this.addLink(node, true, true, true))
            {
                foreach (ISimNode child in node.Children)
                {
                    IJoint joint;
                    IJogInfo jogInfo;
                    if (this.findJoint(child, out joint, out jogInfo))
                    {
                        // Children without a joint do not become links. Their boxes are folded
                        // into the parent link by getBoundingBoxes.
                        if (this.addJoint(child, joint, jogInfo))
                        {
                            this.add(child);
                        }
                    }
                    
                }
            }
        }

        /// <summary>
        /// Add a link to the URDF from bound boxes of a node. Bound boxes are computed by traversing the sub-nodes down to this.recursionDepth.
        /// </summary>
        /// <param name="node">the node</param>
        /// <param name="visual">if link has visual</param>
        /// <param name="collision">if link has collision</param>
        /// <param name="ssv">if link has ssv</param>
        /// <returns></returns>
        protected bool addLink(ISimNode node, bool visual, bool collision, bool ssv)
        {
            
            if (node == null)
            {
                return false;
            }
            // Boxes are expressed relative to this link's own world transform.
            List<IBoundBox> boundingBoxes = this.getBoundingBoxes(node, node.TransformationInWorld, RecursionDepth);

            this.m_string += "    <link name='" + SecurityElement.Escape(node.Name) + "'>\n";

            if (visual)
            {
                foreach (IBoundBox bb in boundingBoxes)
                {
                    this.m_string += "        <visual>\n";
                    // Millimetres to metres: a center X of 250 mm is written as 0.25.
                    this.m_string += "            <origin xyz='" + (bb.Center.X / 1000.0).ToString(Inv) + " " + (bb.Center.Y / 1000.0).ToString(Inv) + " " + (bb.Center.Z / 1000.0).ToString(Inv) + "' rpy='0 0 0'/>\n";
                    this.m_string += "            <geometry>\n";
                    // The box size is the full extent, twice the half diagonal. A half diagonal of
                    // 50 mm gives a size of 0.1.
                    this.m_string += "                <box size='" + (2.0 * bb.HalfDiagonal.X / 1000.0).ToString(Inv) + " " + (2.0 * bb.HalfDiagonal.Y / 1000.0).ToString(Inv) + " " + (2.0 * bb.HalfDiagonal.Z / 1000.0).ToString(Inv) + "'/>\n";
                    this.m_string += "            </geometry>\n";
                    this.m_string += "        </visual>\n";
                }                
            }

            if (collision)
            {
                foreach (IBoundBox bb in boundingBoxes)
                {
                    this.m_string += "        <collision>\n";
                    // The collision geometry repeats the visual boxes exactly.
                    this.m_string += "            <origin xyz='" + (bb.Center.X / 1000.0).ToString(Inv) + " " + (bb.Center.Y / 1000.0).ToString(Inv) + " " + (bb.Center.Z / 1000.0).ToString(Inv) + "' rpy='0 0 0'/>\n";
                    this.m_string += "            <geometry>\n";
                    this.m_string += "                <box size='" + (2.0 * bb.HalfDiagonal.X / 1000.0).ToString(Inv) + " " + (2.0 * bb.HalfDiagonal.Y / 1000.0).ToString(Inv) + " " + (2.0 * bb.HalfDiagonal.Z / 1000.0).ToString(Inv) + "'/>\n";
                    this.m_string += "            </geometry>\n";
                    this.m_string += "        </collision>\n";
                }
            }

            if (ssv)
            {
                this.m_string += "        <ssv>\n";
                // All boxes of the link feed one ssv as a single point set of their corners.
                foreach (IBoundBox bb in boundingBoxes)
                {
                    foreach (Vector3 point in bb.GetCornerPoints())
                    {
                        this.m_string += "            <point>" + (point.X / 1000.0).ToString(Inv) + " " + (point.Y / 1000.0).ToString(Inv) + " " + (point.Z / 1000.0).ToString(Inv) + "</point>\n";
                    }
                }
                // The radius is always written as zero.
                this.m_string += "            <radius>0.0</radius>\n";
                this.m_string += "        </ssv>\n";
            }

            this.m_string += "    </link>\n";
            return true;
        }

        /// <summary>
        /// The recursion depth at which additional bound boxes are added to the current node.
        /// </summary>

        public int RecursionDepth { get; set; }

        /// <summary>
        /// Retrieves a list of the bound boxes of a node and recursively its children till the recursion depth.
        /// </summary>
        /// <param name="node">the node to retrieve the bound boxes from</param>
        /// <param name="reference">the reference transformation of the bound boxes</param>
        /// <param name="recursionDepth">the recursion depth</param>
        /// <returns></returns>
        protected List<IBoundBox> getBoundingBoxes(ISimNode node, Matrix reference, int recursionDepth)
        {
            // The node's own box is always included. Children are added only while recursionDepth
            // is above zero, so a depth of 0 yields exactly one box.
            List<IBoundBox> ret = new List<IBoundBox>();

            if (node != null)
            {
                IBoundBox boundBox = node.BoundBox;
                // If node is a component root the node BoundBox will only be visual attachments.
                if (node.IsComponentRoot)
                {
                    ISimComponent component = node as ISimComponent;
                    if (component != null)
                    {
                        boundBox = component.RootNode.BoundBox;
                    }         
                }
                // Transform this bound box at the transformation of the node.
                boundBox = boundBox.Transform(node.TransformationInWorld);

                // Then transform the bound box to the reference.
                boundBox = boundBox.Transform(reference.Inverse());

                ret.Add(boundBox);
                // Loop over all children of the node.
                if (recursionDepth > 0)
                {
                    // Each level lowers the depth by one. A depth of 2 covers children and
                    // grandchildren.
                    foreach (ISimNode child in node.Children)
                    {
                        IJogInfo jogInfo;
                        IJoint joint;
                        // Children with a joint are skipped here, because add gives them their own
                        // link.
                        if (!this.findJoint(child, out joint, out jogInfo))
                        {
                            ret.AddRange(this.getBoundingBoxes(child, reference, recursionDepth-1));
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Finds the corresponding Joint object of an ISimNode.
        /// </summary>
        /// <param name="node">the node</param>
        /// <param name="joint">the joint</param>
        /// <param name="jogInfo">the output joginfo-object</param>
        /// <returns>true if successfully, false if not</returns>
        protected bool findJoint(ISimNode node, out IJoint joint, out IJogInfo jogInfo)
        {
            // The outputs are reset first, so on false the joint is null. jogInfo can be set even
            // when the method returns false.
            jogInfo = null;
            joint = null;

            if (node == null)
            {
                return false;
            }

            foreach (IBehavior behavior in node.Behaviors)
            {
                if (behavior.Type == BehaviorType.JogInfo)
                {

                    // The first JogInfo behavior is kept. A later one replaces it only if its
                    // node's name equals this node's name.
                    if (jogInfo == null || (behavior.Node != null && behavior.Node.Name == node.Name))
                    {
                        jogInfo = behavior as IJogInfo;
                    }
                }
            }

            if (node.Component != null && node.Component.GetRobot() != null && node.Component.GetRobot().RobotController != null)
            {

                // Try the joints in the robot.
                foreach (IJoint j in node.Component.GetRobot().RobotController.Joints)
                {
                    if (j.Name == node.Name)
                    {
                        joint = j;
                        break;
                    }
                }

                // Try the last character match for a node with a degree of freedom.
                if (joint == null && node.Dof != null)
                {
                    foreach (IJoint j in node.Component.GetRobot().RobotController.Joints)
                    {
                        if (j.Name.Substring(j.Name.Length - 1) == node.Name.Substring(node.Name.Length - 1))
                        {
                            joint = j;
                            break;
                        }
                    }
                }
            }

            // Only the joint decides the result. jogInfo may still be null when this returns true.
            return (joint != null);
        }

        /// <summary>
        /// Add joint to the URDF.
        /// </summary>
        /// <param name="node">the node</param>
        /// <param name="joint">the joint</param>
        /// <param name="jogInfo">the jogInfo</param>
        /// <returns></returns>
        protected bool addJoint(ISimNode node, IJoint joint, IJogInfo jogInfo)
        {
            if (node == null || joint == null)
            {
                return false;
            }


            // The origin is taken relative to the reference, which is expected to be the parent
            // link.
            Matrix origin = node.TransformationInReference;
            Vector3 axis = new Vector3();

            switch (joint.Type)
            {
                case JointType.Rotational:
                    {
                        switch (joint.Dof.JointAxis)
                        {
                            case JointAxis.DegreesOfFreedom:
                            {
                                if (joint.Dof.JogDegreeOfFreedom == DegreeOfFreedom.A)
                                {
                                    // DegreeOfFreedomSign flips the axis direction for a negative
                                    // DOF.
                                    axis = new Vector3(1, 0, 0) * (double)(node.Dof.DegreeOfFreedomSign);
                                }
                                else if (joint.Dof.JogDegreeOfFreedom == DegreeOfFreedom.B)
                                {
                                    axis = new Vector3(0, 1, 0) * (double)(node.Dof.DegreeOfFreedomSign);
                                }
                                else if (joint.Dof.JogDegreeOfFreedom == DegreeOfFreedom.C)
                                {
                                    axis = new Vector3(0, 0, 1) * (double)(node.Dof.DegreeOfFreedomSign);
                                }
                                // apply scaling
                                if (jogInfo != null)
                                {
                                    // The jog scale multiplies the axis length, so the emitted
                                    // axis need not be a unit vector.
                                    axis *= jogInfo.Scale;
                                }
                                break;
                            }
                            case JointAxis.X:
                            {
                                    axis = new Vector3(1, 0, 0);
                                    break;
                            }
                            case JointAxis.Y:
                            {
                                    axis = new Vector3(0, 1, 0);
                                    break;
                            }

                            case JointAxis.Z:
                            {
                                    axis = new Vector3(0, 0, 1);
                                    break;
                            }

                            case JointAxis.Negative:
                            {
                                // The axis stays zero. No origin correction is applied, and "0 0
                                // 0" is written as the axis.
                                break;
                            }
                            case JointAxis.NegativeX:
                            {
                                    axis = new Vector3(-1, 0, 0);
                                    break;
                            }

                            case JointAxis.NegativeY:
                            {
                                    axis = new Vector3(0, -1, 0);
                                    break;
                            }

                            case JointAxis.NegativeZ:
                            {
                                    axis = new Vector3(0, 0, -1);
                                    break;
                            }
                        }

                        // don't apply transformations is value is 0
                        if (joint.Dof.Value != 0 && axis.Length > 0)
                        {
                            Matrix m = new Matrix();
                            Vector3 axisNormalized = axis;
                            // A normalized copy is used so that the scale does not distort the
                            // rotation. The emitted axis keeps the scale.
                            axisNormalized.Normalize();
                            // Radians
                            m.SetAxisAngle(new Vector3(axisNormalized.X, axisNormalized.Y, axisNormalized.Z, -node.Dof.Value));
                            origin *= m;
                        }

                        this.m_string += this.createRotationalJoint(SecurityElement.Escape(joint.Name), SecurityElement.Escape(node.Parent.Name), SecurityElement.Escape(node.Name), origin, axis, joint.MinValue, joint.MaxValue, joint.MaxSpeed, 0, 0, 0);
                        break;
                    }
                case JointType.Translational:
                    {
                        switch (joint.Dof.JointAxis)
                        {
                            case JointAxis.DegreesOfFreedom:
                            {
                                if (joint.Dof.JogDegreeOfFreedom == DegreeOfFreedom.X)
                                {
                                    axis = new Vector3(1, 0, 0) * (double)(node.Dof.DegreeOfFreedomSign);
                                }
                                else if (joint.Dof.JogDegreeOfFreedom == DegreeOfFreedom.Y)
                                {
                                    axis = new Vector3(0, 1, 0) * (double)(node.Dof.DegreeOfFreedomSign);
                                }
                                else if (joint.Dof.JogDegreeOfFreedom == DegreeOfFreedom.Z)
                                {
                                    axis = new Vector3(0, 0, 1) * (double)(node.Dof.DegreeOfFreedomSign);
                                }
                                // apply scaling
                                if (jogInfo != null)
                                {
                                    axis *= jogInfo.Scale;
                                }

                                break;
                            }
                            case JointAxis.X:
                            {
                                axis = new Vector3(1, 0, 0);
                                break;
                            }
                            case JointAxis.Y:
                            {
                                axis = new Vector3(0, 1, 0);
                                break;
                            }

                            case JointAxis.Z:
                            {
                                axis = new Vector3(0, 0, 1);
                                break;
                            }

                            case JointAxis.Negative:
                            {
                                break;
                            }
                            case JointAxis.NegativeX:
                            {
                                axis = new Vector3(-1, 0, 0);
                                break;
                            }

                            case JointAxis.NegativeY:
                            {
                                axis = new Vector3(0, -1, 0);
                                break;
                            }

                            case JointAxis.NegativeZ:
                            {
                                axis = new Vector3(0, 0, -1);
                                break;
                            }
                        }

                        // don't apply transformations is value is 0
                        if (joint.Dof.Value != 0 && axis.Length > 0)
                        {
                            Matrix m = new Matrix();
                            // The offset is the current value times the axis. With a jog scale of
                            // 2 the offset doubles.
                            Vector3 offset = -joint.Dof.Value * axis;
                            m.SetP(offset);
                            origin *= m;
                        }

                        this.m_string += this.createTranslationalJoint(SecurityElement.Escape(joint.Name), SecurityElement.Escape(node.Parent.Name), SecurityElement.Escape(node.Name), origin, axis, joint.MinValue, joint.MaxValue, joint.MaxSpeed, 0, 0, 0);
                        break;
                    }

                // Create fixed joints for all other types for now
                default:
                {
                    this.m_string += this.createFixedJoint(SecurityElement.Escape(joint.Name), SecurityElement.Escape(node.Parent.Name), SecurityElement.Escape(node.Name), origin);
                    break;
                }
            }
            return true;
        }

        /// <summary>
        /// Creates an URDF rotational joint string.
        /// </summary>
        /// <param name="name">the name of the joint</param>
        /// <param name="parent">the parent link</param>
        /// <param name="child">the child link</param>
        /// <param name="origin">the origin of the joint</param>
        /// <param name="axis">the orientation of the joint</param>
        /// <param name="minLimit">the minimum limit in degrees</param>
        /// <param name="maxLimit">the maximum limit in degrees</param>
        /// <param name="maxSpeed">the maximum speed in degrees/s</param>
        /// <param name="effort">the effort, which should be set to 0 while it's not in use</param>
        /// <param name="damping">the damping, which should be set to 0 while it's not in use</param>
        /// <param name="friction">the friction, which should be set to 0 while it's not in use</param>
        /// <returns></returns>
        protected string createRotationalJoint(string name, string parent, string child, Matrix origin, Vector3 axis, double minLimit, double maxLimit, double maxSpeed, double effort, double damping, double friction)
        {
            // WPR comes in degrees and is written as rpy in radians.
            Vector3 wpr = origin.GetWPR();
            Vector3 xyz = origin.GetP();
            return "    <joint name='" + name + "' type='revolute'>\n" +
                "        <parent link='" + parent + "'/>\n" +
                "        <child link='" + child + "'/>\n" +
                "        <origin xyz='" + (xyz.X / 1000.0).ToString(Inv) + " " + (xyz.Y / 1000.0).ToString(Inv) + " " + (xyz.Z / 1000.0).ToString(Inv) + "' rpy = '" + CAShelper.Deg2Rad(wpr.X).ToString(Inv) + " " + CAShelper.Deg2Rad(wpr.Y).ToString(Inv) + " " + CAShelper.Deg2Rad(wpr.Z).ToString(Inv) + "'/>\n" +
                "        <axis xyz='" + axis.X.ToString(Inv) + " " + axis.Y.ToString(Inv) + " " + axis.Z.ToString(Inv) + "'/>\n" +
                "        <limit lower='" + CAShelper.Deg2Rad(minLimit).ToString(Inv) + "' upper='" + CAShelper.Deg2Rad(maxLimit).ToString(Inv) + "' effort='" + effort.ToString(Inv) + "' velocity='" + CAShelper.Deg2Rad(maxSpeed).ToString(Inv) + "'/>\n" +
                "        <dynamics damping='" + damping.ToString(Inv) + "' friction='" + friction.ToString(Inv) + "'/>\n" +
                "    </joint>\n";
        }

        /// <summary>
        /// Creates an URDF translation joint string.
        /// </summary>
        /// <param name="name">the name of the joint</param>
        /// <param name="parent">the parent link</param>
        /// <param name="child">the child link</param>
        /// <param name="origin">the origin of the joint</param>
        /// <param name="axis">the orientation of the joint</param>
        /// <param name="minLimit">the minimum limit in millimeters</param>
        /// <param name="maxLimit">the maximum limit in millimeters</param>
        /// <param name="maxSpeed">the maximum speed in millimeters/s</param>
        /// <param name="effort">the effort, which should be set to 0 while it's not in use</param>
        /// <param name="damping">the damping, which should be set to 0 while it's not in use</param>
        /// <param name="friction">the friction, which should be set to 0 while it's not in use</param>
        /// <returns></returns>
        protected string createTranslationalJoint(string name, string parent, string child, Matrix origin, Vector3 axis, double minLimit, double maxLimit, double maxSpeed, double effort, double damping, double friction)
        {
            Vector3 wpr = origin.GetWPR();
            Vector3 xyz = origin.GetP();

            return "    <joint name='" + name + "' type='prismatic'>\n" +
                "        <parent link='" + parent + "'/>\n" +
                "        <child link='" + child + "'/>\n" +
                "        <origin xyz='" + (xyz.X / 1000.0).ToString(Inv) + " " + (xyz.Y / 1000.0).ToString(Inv) + " " + (xyz.Z / 1000.0).ToString(Inv) + "' rpy = '" + CAShelper.Deg2Rad(wpr.X).ToString(Inv) + " " + CAShelper.Deg2Rad(wpr.Y).ToString(Inv) + " " + CAShelper.Deg2Rad(wpr.Z).ToString(Inv) + "'/>\n" +
                "        <axis xyz='" + axis.X.ToString(Inv) + " " + axis.Y.ToString(Inv) + " " + axis.Z.ToString(Inv) + "'/>\n" +
                "        <limit lower='" + (minLimit / 1000.0).ToString(Inv) + "' upper='" + (maxLimit / 1000.0).ToString(Inv) + "' effort='" + effort.ToString(Inv) + "' velocity='" + (maxSpeed / 1000.0).ToString(Inv) + "'/>\n" +
                "        <dynamics damping='" + damping.ToString(Inv) + "' friction='" + friction.ToString(Inv) + "'/>\n" +
                "    </joint>\n";
        }

        /// <summary>
        /// Creates an URDF fixed joint string.
        /// </summary>
        /// <param name="name">the name of the joint</param>
        /// <param name="parent">the parent link</param>
        /// <param name="child">the child link</param>
        /// <param name="origin">the origin of the joint</param>
        /// <returns></returns>
        protected string createFixedJoint(string name, string parent, string child, Matrix origin)
        {
            Vector3 wpr = origin.GetWPR();
            Vector3 xyz = origin.GetP();
            return "    <joint name='" + name + "' type='fixed'>\n" +
                "        <parent link='" + parent + "'/>\n" +
                "        <child link='" + child + "'/>\n" +
                "        <origin xyz='" + (xyz.X / 1000.0).ToString(Inv) + " " + (xyz.Y / 1000.0).ToString(Inv) + " " + (xyz.Z / 1000.0).ToString(Inv) + "' rpy = '" + CAShelper.Deg2Rad(wpr.X).ToString(Inv) + " " + CAShelper.Deg2Rad(wpr.Y).ToString(Inv) + " " + CAShelper.Deg2Rad(wpr.Z).ToString(Inv) + "'/>\n" +
                "    </joint>\n";
        }


        /// <summary>
        /// Reads the maximum payload of the robot from an URDF string.
        /// </summary>
        public static double MaxPayload(string urdf, double defaultValue)
        {
            if (urdf != null && urdf.Contains("<maxPayload>") && urdf.Contains("</maxPayload>"))
            {
                int start = urdf.IndexOf("<maxPayload>", 0) + "<maxPayload>".Length;

                // The end tag is searched only after the opening tag.
                int end = urdf.IndexOf("</maxPayload>", start);
                return Convert.ToDouble(urdf.Substring(start, end - start), Inv);
            }

            return defaultValue;
        }

        /// <summary>
        /// Reads the maximum reach of the robot from an URDF string.
        /// </summary>
        public static double MaxExtension(string urdf, double defaultValue)
        {
            // This works the same way as MaxPayload, for the maxExtension tag.
            if (urdf != null && urdf.Contains("<maxExtension>") && urdf.Contains("</maxExtension>"))
            {
                int start = urdf.IndexOf("<maxExtension>", 0) + "<maxExtension>".Length;

                int end = urdf.IndexOf("</maxExtension>", start);
                return Convert.ToDouble(urdf.Substring(start, end - start), Inv);
            }

            return defaultValue;
        }

        /// <summary>
        /// The invariant culture makes every number use '.' as decimal separator, so 0.25 never
        /// becomes "0,25".
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        protected string m_name;
        protected double m_maxPayload;
        protected double m_maxExtension;
        /// <summary>
        /// Links and joints collect here in the order add visits them. str wraps them in the robot
        /// element.
        /// </summary>
        protected string m_string;
    }
}
