using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using VisualComponents.Create3D;
using System.IO;
using System.Xml.Linq;

namespace ZALDETOR
{
    /// <summary>
    /// Static wrappers over zaldetor-ssm.dll. Poses and points are converted from millimeters and
    /// degrees to meters and radians before each call, and returned points are converted back to
    /// millimeters.
    /// </summary>
    public class SSM
    {
        #region External methods imported from zaldetor-ssm.dll

        [DllImport("zaldetor-ssm.dll", CharSet = CharSet.Ansi)]
        public static extern void zaldetor_createDebugConsole(String name);

        [DllImport("zaldetor-ssm.dll", CharSet = CharSet.Ansi)]
        public static extern void zaldetor_showDebugConsole(bool show);

        [DllImport("zaldetor-ssm.dll", CharSet = CharSet.Ansi)]
        public static extern void zaldetor_destroyDebugConsole();

        [DllImport("zaldetor-ssm.dll", CharSet = CharSet.Ansi)]
        public static extern bool zaldetor_licenseValid();

        [DllImport("zaldetor-ssm.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr zaldetor_licenseCheck();

        [DllImport("zaldetor-ssm.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr zaldetor_licenseClientSignature();

        [DllImport("zaldetor-ssm.dll", CharSet = CharSet.Ansi)]
        public static extern void zaldetor_setPath(String path);

        [DllImport("zaldetor-ssm.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr zaldetor_getPath();

        [DllImport("zaldetor-ssm.dll", CharSet = CharSet.Ansi)]
        public static extern bool ssm_init(ref SSMParams ssmParams);

        [DllImport("zaldetor-ssm.dll", CharSet = CharSet.Ansi)]
        public static extern void ssm_done();

        [DllImport("zaldetor-ssm.dll", CharSet = CharSet.Ansi)]
        public static extern bool ssm_existsType(String type);

        [DllImport("zaldetor-ssm.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr ssm_createRobot(String robotID, String type, String urdf);
        
        [DllImport("zaldetor-ssm.dll", CharSet = CharSet.Ansi)]
        public static extern bool ssm_setRobotPose(String robotID, ref Pose3d pose);

        [DllImport("zaldetor-ssm.dll", CharSet = CharSet.Ansi)]
        public static extern bool ssm_updateRobot(String robotID, String type, String urdf);

        [DllImport("zaldetor-ssm.dll", CharSet = CharSet.Ansi)]
        public static extern bool ssm_existsRobot(String robotID);

        [DllImport("zaldetor-ssm.dll", CharSet = CharSet.Ansi)]
        public static extern bool ssm_removeRobot(String robotID);

        [DllImport("zaldetor-ssm.dll", CharSet = CharSet.Ansi)]
        public static extern bool ssm_resetRobot(String robotID);

        [DllImport("zaldetor-ssm.dll", CharSet = CharSet.Ansi)]
        public static extern bool ssm_setParams(String robotID, ref SSMParams ssmParams);

        [DllImport("zaldetor-ssm.dll", CharSet = CharSet.Ansi)]
        public static extern bool ssm_setBrakingCharacteristics(String robotID, String csv);

        [DllImport("zaldetor-ssm.dll", CharSet = CharSet.Ansi)]
        public static extern bool ssm_attachTool(String robotID, Point3d[] points, int numPoints, double mass);

        [DllImport("zaldetor-ssm.dll", CharSet = CharSet.Ansi)]
        public static extern bool ssm_detachTool(String robotID);

        [DllImport("zaldetor-ssm.dll", CharSet = CharSet.Ansi)]
        public static extern bool ssm_getJoints(String robotID, ref IntPtr joints, ref int numJoints);

        [DllImport("zaldetor-ssm.dll", CharSet = CharSet.Ansi)]
        public static extern bool ssm_calcSafetyVolume(String robotID, [In] JointState[] jointStates, int numJointStates, ref RobotParams robotParams, ref SensorParams sensorParams);

        [DllImport("zaldetor-ssm.dll", CharSet = CharSet.Ansi)]
        public static extern bool ssm_getCollisionVolume(String robotID, ref IntPtr points, ref int numPoints);

        [DllImport("zaldetor-ssm.dll", CharSet = CharSet.Ansi)]
        public static extern bool ssm_getSafetyVolume(String robotID, ref SensorParams sensorParams, ref IntPtr points, ref int numPoints);

        [DllImport("zaldetor-ssm.dll", CharSet = CharSet.Ansi)]
        public static extern bool ssm_getSafetyContour(String robotID, ref SensorParams sensorParams, ref Pose3d xyPlane, ref IntPtr points, ref int numPoints, Point2d[] pointsAcc, int numPointsAcc);

        [DllImport("zaldetor-ssm.dll", CharSet = CharSet.Ansi)]
        public static extern int ssm_checkMonitoringVolume(String robotID, ref SensorParams sensorParams, Point3d[] area, int numPoints, int mode);
        #endregion

        #region External methods wrapped

        public static void CreateDebugConsole(String name)
        {
            zaldetor_createDebugConsole(name);
        }

        public static void ShowDebugConsole(bool show)
        {
            zaldetor_showDebugConsole(show);
        }

        public static void DestroyDebugConsole()
        {
            zaldetor_destroyDebugConsole();
        }

        /// <summary>
        /// Checks the validity of the license
        /// </summary>
        public static bool LicenseValid()
        {
            return zaldetor_licenseValid();
        }

        /// <summary>
        /// Returns string list of valid features licensed for this user in the machine
        /// </summary>
        public static String LicenseCheck()
        {
            return Marshal.PtrToStringAnsi(zaldetor_licenseCheck());
        }

        /// <summary>
        /// Returns the client signature of the machine
        /// </summary>
        public static String LicenseClientSignature()
        {
            return Marshal.PtrToStringAnsi(zaldetor_licenseClientSignature());
        }

        /// <summary>
        /// Sets the path to some local directory where license and SSM files are
        /// </summary>
        public static void SetPath(String path)
        {
            zaldetor_setPath(path);
        }

        /// <summary>
        /// Gets the path to some local directory where license and SSM files are
        /// </summary>
        public static String GetPath()
        {
            return Marshal.PtrToStringAnsi(zaldetor_getPath());
        }

        /// <summary>
        /// Initialize SSM. Should be called prior any other operation. 
        /// SetPath() must have been called prior.
        /// </summary>
        public static bool Init(ref SSMParams ssmParams)
        {
            return ssm_init(ref ssmParams);
        }

        /// <summary>
        /// Finalize the SSM. Should be called before the unloading of this DLL.
        /// </summary>
        public static void Done()
        {
            ssm_done();
        }

        /// <summary>
        /// Returns true if this sensor safety module is supported
        /// </summary>
        public static bool ExistsType(String type)
        {
            return ssm_existsType(type);
        }

        /// <summary>
        /// Creates a robot with a given robot ID (which must be unique for each robot)
        /// </summary>
        public static String CreateRobot(String robotID, String type, String urdf)
        {
            // Marshal.PtrToStringAnsi returns null when the native side returns a null pointer.
            return Marshal.PtrToStringAnsi(ssm_createRobot(robotID, type, urdf));
        }

        /// <summary>
        /// Sets base world pose.
        /// Position is in meters.
        /// Orientations are Yaw about Z, Pitch about Y and Roll about X in radians.
        /// </summary>
        public static bool SetRobotPose(String robotID, Matrix pose)
        {
            // The pose goes from degrees and millimeters to radians and meters. For example, a W
            // of 90 becomes about 1.5708 and a position of 1500 becomes 1.5.
            var wpr = pose.GetWPR() * Math.PI / 180.0; // to radians
            var pos = pose.GetP() / 1000.0; // to meters
            Pose3d p = new Pose3d(pos.X, pos.Y, pos.Z, wpr.X, wpr.Y, wpr.Z);
            return ssm_setRobotPose(robotID, ref p);
        }

        /// <summary>
        /// Updates the robot's type and parameters with the new URDF. 
        /// This does not require application restart.
        /// </summary>
        public static bool UpdateRobot(String robotID, String type, String urdf)
        {
            return ssm_updateRobot(robotID, type, urdf);
        }

        /// <summary>
        /// Returns true if this robot already exists
        /// </summary>
        public static bool ExistsRobot(String robotID)
        {
            return ssm_existsRobot(robotID);
        }

        /// <summary>
        /// Removes the given robot (resources are deallocated).
        /// </summary>
        public static bool RemoveRobot(String robotID)
        {
            return ssm_removeRobot(robotID);
        }

        /// <summary>
        /// Resets safety volumes and tool, but robot is still present.
        /// </summary>
        public static bool ResetRobot(String robotID)
        {
            return ssm_resetRobot(robotID);
        }

        /// <summary>
        /// Sets SSM parameters for a robot.
        /// </summary>
        public static bool SetParams(String robotID, ref SSMParams ssmParams)
        {
            return ssm_setParams(robotID, ref ssmParams);
        }

        /// <summary>
        /// Sets Braking Characteristics (CSV string with distances and speeds) for a robot.
        /// </summary>
        public static bool SetBrakingCharacteristics(String robotID, String csv)
        {
            return ssm_setBrakingCharacteristics(robotID, csv);
        }

        /// <summary>
        /// Attaches a tool (trigonomic set of points, the "first" one connects to robot) to the robot and adds same weight to its last joint.
        /// Mass is in kilograms.
        /// Does nothing if a robot is not present.
        /// </summary>
        public static bool AttachTool(String robotID, Vector3[] tool, double mass)
        {
            Point3d[] t = new Point3d[tool.Length];
            for (int i=0; i< tool.Length; i++)
            {
                // The tool points go from millimeters to meters. The count sent is the array
                // length, so an empty array sends zero points and a null array throws.
                t[i] = new Point3d(tool[i].X / 1000.0, tool[i].Y / 1000.0, tool[i].Z / 1000.0);
            }

            return ssm_attachTool(robotID, t, t.Length, mass);
        }

        /// <summary>
        /// Detaches a tool.
        /// </summary>
        public static bool DetachTool(String robotID)
        {
            return ssm_detachTool(robotID);
        }

        /// <summary>
        /// Returns the current joint values
        /// </summary>
        public static JointState[] GetJoints(String robotID)
        {
            IntPtr pJoints = new IntPtr();
            int numJoints = 0;
            
            if (ssm_getJoints(robotID, ref pJoints, ref numJoints))
            {
                if (numJoints>0)
                {
                    JointState[] jointStates = new JointState[numJoints];
                    int cb = Marshal.SizeOf(typeof(JointState));
                    for (int i = 0; i < numJoints; i++)
                    {
                        // Each element is read at base + i * Marshal.SizeOf(JointState), so the
                        // managed layout must match the native struct exactly or every element
                        // after the first is misread.
                        JointState p = Marshal.PtrToStructure<JointState>(new IntPtr(pJoints.ToInt64() + (i * cb)));
                        jointStates[i] = new JointState(p.name, p.position, p.velocity);
                    }

                    return jointStates;
                }
            }

            // Returns null both when the native call fails and when it reports zero joints, so
            // callers cannot tell these cases apart.
            return null;
        }

        /// <summary>
        /// Calculates and updates the safety volumes (and their collision volume).
        /// Position is in millimeters and angles in degrees.
        /// </summary>
        public static bool CalcSafetyVolume(String robotID, ref List<JointState> jointStates, ref RobotParams robotParams, ref SensorParams sensorParams)
        {
            // ToArray copies the list, so the native side never sees the list itself. The count
            // passed always equals the array length. A null list throws.
            return ssm_calcSafetyVolume(robotID, jointStates.ToArray(), jointStates.Count, ref robotParams, ref sensorParams);
        }

        /// <summary>
        /// Returns the last collision volume.
        /// Position is in millimeters and angles in degrees in the world coordinates
        /// </summary>
        public static Vector3[] GetCollisionVolume(String robotID)
        {
            IntPtr pPoints = new IntPtr();
            int numPoints = 0;

            if (ssm_getCollisionVolume(robotID, ref pPoints, ref numPoints))
            {
                if (numPoints > 0)
                {
                    Vector3[] volume = new Vector3[numPoints];
                    int cb = Marshal.SizeOf(typeof(Point3d));
                    for (int i=0; i< numPoints; i++)
                    {
                        // Same stride rule as for joints, using Point3d. Points come back in
                        // meters and are scaled to millimeters.
                        Point3d v = Marshal.PtrToStructure<Point3d>(new IntPtr(pPoints.ToInt64() + (i * cb)));
                        volume[i] = new Vector3(v.x*1000.0, v.y * 1000.0, v.z * 1000.0);
                    }

                    return volume;
                }
            }

            // Returns null on failure or when no points are reported, never an empty array.
            return null;
        }

        /// <summary>
        /// Returns the last safety volume.
        /// Position is in millimeters and angles in degrees in the world coordinates
        /// </summary>
        public static Vector3[] GetSafetyVolume(String robotID, ref SensorParams sensorParams)
        {
            IntPtr pPoints = new IntPtr();
            int numPoints = 0;

            if (ssm_getSafetyVolume(robotID, ref sensorParams, ref pPoints, ref numPoints))
            {
                if (numPoints > 0)
                {
                    Vector3[] volume = new Vector3[numPoints];
                    int cb = Marshal.SizeOf(typeof(Point3d));
                    for (int i = 0; i < numPoints; i++)
                    {
                        Point3d v = Marshal.PtrToStructure<Point3d>(new IntPtr(pPoints.ToInt64() + (i * cb)));
                        volume[i] = new Vector3(v.x * 1000.0, v.y * 1000.0, v.z * 1000.0);
                    }

                    return volume;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the last safety contour.
        /// Position is in millimeters and angles in degrees in the xyPlane coordinates
        /// </summary>
        public static Vector3[] GetSafetyContour(String robotID, ref SensorParams sensorParams, Matrix xyPlane, Vector3[] contourAcc)
        {
            // Convert the xy-plane parameter to Pose3d
            var wpr = xyPlane.GetWPR() * Math.PI / 180.0; // to radians
            var pos = xyPlane.GetP() / 1000.0; // to meters
            Pose3d p = new Pose3d(pos.X, pos.Y, pos.Z, wpr.X, wpr.Y, wpr.Z);

            // Convert the accumulated contour to Point2d[]
            int numPointsAcc = contourAcc != null ? contourAcc.Length : 0;
            // A null contourAcc is sent as an empty array with a count of 0.
            Point2d[] pointsAcc = new Point2d[numPointsAcc];
            for (int i = 0; i < numPointsAcc; i++)
            {
                // The accumulated contour is sent in reverse order, so [A, B, C] reaches the
                // native side as [C, B, A], which flips its winding. X and Y go from millimeters
                // to meters and Z is dropped. For example (1500, -250, 40) becomes (1.5, -0.25).
                pointsAcc[numPointsAcc - i - 1] = new Point2d(contourAcc[i].X / 1000.0, contourAcc[i].Y / 1000.0);
            }

            // Get the safety contour
            IntPtr pPoints = new IntPtr();
            int numPoints = 0;

            if (ssm_getSafetyContour(robotID, ref sensorParams, ref p, ref pPoints, ref numPoints, pointsAcc, numPointsAcc))
            {
                if (numPoints > 0)
                {
                    Vector3[] convex = new Vector3[numPoints];
                    // The stride here is Point2d, not Point3d, because the contour is
                    // two-dimensional.
                    int cb = Marshal.SizeOf(typeof(Point2d));
                    for (int i = 0; i < numPoints; i++)
                    {
                        Point2d v = Marshal.PtrToStructure<Point2d>(new IntPtr(pPoints.ToInt64() + (i * cb)));
                        // The native contour is written back in reverse order as well, undoing the
                        // flip applied to the input, and scaled from meters to millimeters. Z is
                        // always 0 because the points lie in the xyPlane coordinates.
                        convex[numPoints - i - 1] = new Vector3(v.x * 1000.0, v.y * 1000.0, 0.0);
                    }

                    return convex;
                }
            }

            return null;
        }

        /// <summary>
        /// Checks if the given monitoring area is still empty or if there is an intrusion/reset needed (in CCW winding order).
        /// Position is in millimeters and angles in degrees.
        /// The input volume is a polygon from contour 2D flattened with the height. Can be either triangulated convex or concave.
        /// </summary>
        public static MonitoringState CheckMonitoringVolume(String robotID, ref SensorParams sensorParams, Vector3[] area, MonitoringMode mode)
        {
            int numPoints = area.Length;
            Point3d[] points = new Point3d[numPoints];
            for (int i = 0; i < numPoints; i++)
            {
                // The area points are reversed before the call, which flips their winding, and
                // scaled from millimeters to meters. A null area throws here.
                points[numPoints - i - 1] = new Point3d(area[i].X / 1000.0, area[i].Y / 1000.0, area[i].Z / 1000.0);
            }

            // The native int is cast to MonitoringState without a range check, so a value outside
            // the enum passes through unchanged.
            return (MonitoringState)ssm_checkMonitoringVolume(robotID, ref sensorParams, points, points.Length, (int)mode);
        }

        #endregion
    }

    public class Contour
    {
        public static ISimNode Create(string name, ISimNode parent, double thickness)
        {
            ISimNode res = parent.AddChild(name, false);

            IExtrudeFeature extrudeFeature = res.RootFeature.CreateFeature<IExtrudeFeature>();
            // Translates the extrusion by -thickness/2 along Z, so a slab of the given length is
            // centered on the node's plane instead of starting at it.
            extrudeFeature.TransformationInReference =
                new Matrix(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, -thickness / 2.0, 1);
            extrudeFeature.GetProperty("Length").Value = thickness.ToString();

            IGeometryFeature gf = extrudeFeature.CreateFeature<IGeometryFeature>();
            // This keeps the contour geometry from being selected by picking in the 3D view.
            gf.GetProperty("Pickable").Value = false;

            ILineSet lineSet = gf.Geometry.CreateGeometrySet(GeometrySetType.LineSet) as ILineSet;
            lineSet.Material =
                Caliburn.Micro.IoC.Get<IApplication>().FindMaterial("transp_red", false);
            // The line set inherits its material, so a later SetMaterial on the same line set
            // controls its color.
            lineSet.HasMaterialInheritance = true;

            return res;
        }

        /// <summary>
        /// Replaces the polyline in the first geometry set of the first geometry feature that holds
        /// a line set. A null points argument just clears it. Returns false if the node is null or
        /// no such line set exists.
        /// </summary>
        public static bool Update(ISimNode node, Vector3[] points)
        {
            if (node is null)
                return false;

            foreach (var featureObject in node.Features)
            {
                if (featureObject is IGeometryFeature)
                {
                    IGeometryFeature gf = featureObject as IGeometryFeature;
                    if (gf.Geometry.GeometrySets.Count > 0)
                    {
                        ILineSet lineSet = gf.Geometry.GeometrySets[0] as ILineSet;
                        if (lineSet != null)
                        {
                            lineSet.Clear();

                            if (points != null)
                            {
                                lineSet.AddPolyline(points);
                            }

                            // A rebuild is needed after changing the line set.
                            gf.Rebuild();
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Applies only to the first line set found, following the same search as Update.
        /// </summary>
        public static bool SetMaterial(ISimNode node, IMaterial material)
        {
            if (node is null)
                return false;

            foreach (var featureObject in node.Features)
            {
                if (featureObject is IGeometryFeature)
                {
                    IGeometryFeature gf = featureObject as IGeometryFeature;
                    if (gf.Geometry.GeometrySets.Count > 0)
                    {
                        ILineSet lineSet = gf.Geometry.GeometrySets[0] as ILineSet;
                        if (lineSet != null)
                        {
                            lineSet.Material = material;
                            gf.Rebuild();
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Concatenates every polyline of the first line set in each geometry feature into one
        /// array, so the boundaries between polylines are lost. Returns null only for a null node,
        /// and an empty array when nothing is found.
        /// </summary>
        public static Vector3[] GetContour(ISimNode node)
        {
            if (node is null)
                return null;

            List<Vector3> res = new List<Vector3>();
            
            foreach (var featureObject in node.Features)
            {
                if (featureObject is IGeometryFeature)
                {
                    IGeometryFeature gf = featureObject as IGeometryFeature;
                    if (gf.Geometry.GeometrySets.Count > 0)
                    {
                        ILineSet lineSet = gf.Geometry.GeometrySets[0] as ILineSet;
                        if (lineSet != null)
                        {
                            foreach (var lines in lineSet.Lines)
                            {
                                res.AddRange(lines);
                            }
                        }
                    }
                }
            }

            return res.ToArray();
        }

        public static double CalculateArea(Vector3[] points)
        {
            double area = 0.0;
            int j = points.Length - 1;
            for (int i = 0; i < points.Length; i++)
            {
                // Shoelace sum over the edges (j, i), with j starting at the last point so the
                // polygon closes. Z is ignored. An empty array skips the loop and gives 0.
                area += (points[j].X + points[i].X) * (points[j].Y - points[i].Y);
                j = i;
            }

            // The sum is in mm² and dividing by 10^6 gives m². It is rounded to 3 decimals before
            // halving, so the result can differ from the exact area in the fourth decimal. For
            // example, a 1000 mm square gives a sum of ±2,000,000, which becomes 2 and then 1 m².
            area = Math.Round(area / Math.Pow(10, 6), 3);

            // The sign of the sum depends on winding order, so the absolute value makes clockwise
            // and counter-clockwise polygons give the same area.
            return Math.Abs(area / 2); // m2
        }
    }

    public class CAShelper
    {
        static String m_path;

        /// <summary>
        /// The directory is chosen in this order: an explicitly set path, then ZALDETOR_DIR, then
        /// PROJECTS\zaldetor, then Personal\zaldetor, then .\zaldetor.
        /// </summary>
        public static string Path
        {
            get
            {
                string path = String.Empty;
                if (!String.IsNullOrEmpty(m_path))
                {
                    path = m_path;
                }
                else if (Environment.GetEnvironmentVariable("ZALDETOR_DIR") != null)
                {
                    path = Environment.GetEnvironmentVariable("ZALDETOR_DIR");
                }
                else if (Environment.GetEnvironmentVariable("PROJECTS") != null)
                {
                    path = Environment.GetEnvironmentVariable("PROJECTS") + "\\zaldetor";
                }
                else if (Environment.GetFolderPath(Environment.SpecialFolder.Personal) != null)
                {
                    path = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\zaldetor";
                }
                else
                {
                    path = ".\\zaldetor";
                }

                // Forward slashes become backslashes so the path matches the backslash separators
                // appended above.
                path = path.Replace('/', '\\');
                // Every read of Path creates the directory if it is missing, so reading Path has a
                // side effect on disk.
                Directory.CreateDirectory(path);

                return path;
            }
            
            // Setting null or empty makes the getter fall back to the environment lookup.
            set { m_path = value; }
        }

        public static double Rad2Deg(double rad)
        {
            return (rad * 180.0 / Math.PI);
        }

        public static double Deg2Rad(double deg)
        {
            return (deg * Math.PI/180.0);
        }
    }
}
