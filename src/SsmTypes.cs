/*
 * Plain data structs with sequential layout, so their fields keep their declared order when handed
 * to the native SSM library, as SSMPlugin does with SSMParams by ref. The Default methods give the
 * starting values, and SensorParams.ToXml writes its three fields for the scene export.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace ZALDETOR
{
    /// <summary>
    /// Sensor parameters: C and Z_S in meters, T_R in seconds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SensorParams
    {
        public double C;
        public double Z_S;
        public double T_R;

        /// <summary>
        /// The "sensor = 0" case.
        /// </summary>
        public static SensorParams Default()
        {
            return new SensorParams() { C = 0.0, Z_S = 0.0, T_R = 0.0 };
        }

        public string ToXml(string indentation = "")
        {
            string xml = "";
            // Invariant culture keeps a point as decimal separator, e.g. 0.5 is written as 0.5 and
            // not 0,5; every line starts with the given indentation and ends with \n.
            xml += indentation + "<C>" + C.ToString(CultureInfo.InvariantCulture) + "</C>\n";
            xml += indentation + "<Z_S>" + Z_S.ToString(CultureInfo.InvariantCulture) + "</Z_S>\n";
            xml += indentation + "<T_R>" + T_R.ToString(CultureInfo.InvariantCulture) + "</T_R>\n";
            return xml;
        }
    }

    /// <summary>
    /// Robot parameters: payload in percent of the maximum payload, -1 for automatic.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RobotParams
    {
        public int pay;

        public static RobotParams Default()
        {
            // 100 means the full maximum payload; the automatic mode (-1) isn't the default.
            return new RobotParams() { pay = 100 };
        }
    }

    /// <summary>
    /// SSM settings: human speed in m/s, sampling angle in radians, precision in meters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SSMParams
    {
        /// <summary>
        /// Field order and types have to match the native struct, since the layout is sequential
        /// and the struct is passed by ref.
        /// </summary>
        public double v_human;
        public double bcCoefficient;
        public double samplingAngle;
        public double precision;
        public int resolution2D;
        public int resolution3D;

        public static SSMParams Default()
        {
            // The sampling angle of 15 degrees becomes 15·π/180 ≈ 0.2618 rad, and a precision of
            // 0.001 m is one millimetre.
            return new SSMParams()
            {
                v_human = 1.6,
                bcCoefficient = 1.0,
                samplingAngle = 15.0 * Math.PI / 180.0,
                precision = 0.001,
                resolution2D = 36,
                resolution3D = 2
            };
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct JointState
    {
        /// <summary>
        /// Marshalled to native code as a pointer to a null-terminated ANSI string, as the CharSet
        /// and MarshalAs attributes set.
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)]
        public string name;
        public double position;
        public double velocity;

        public JointState(string name, double position, double velocity)
        {
            this.name = name;
            this.position = position;
            this.velocity = velocity;
        }
    }

    /// <summary>
    /// Position in meters, rotations about X, Y and Z in radians.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Pose3d
    {
        public double x;
        public double y;
        public double z;
        public double rx;
        public double ry;
        public double rz;

        public Pose3d(double x, double y, double z, double rx, double ry, double rz)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.rx = rx;
            this.ry = ry;
            this.rz = rz;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Point3d
    {
        public double x;
        public double y;
        public double z;

        public Point3d(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Point2d
    {
        public double x;
        public double y;

        public Point2d(double x, double y)
        {
            this.x = x;
            this.y = y;
        }
    }
}
