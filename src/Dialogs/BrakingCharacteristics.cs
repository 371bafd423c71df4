/*
 * Converts a robot's per-joint stopping distances and times between objects and CSV text, one row
 * per joint and load case. FromCsv reads the rows after the header into Joint objects found by
 * name, so rows sharing a name merge into one joint, and ToCsv writes them back in the same column
 * order. A distance and a time for one load case sit in two dictionaries under equal Key values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ZALDETOR.Dialogs {
    public enum JointType { RevoluteJoint, PrismaticJoint, CylindricalJoint, SphericalJoint, CartesianX, CartesianY, CartesianZ }

    /// <summary>
    /// Stopping distances (rad or m) and times (s) of a robot's joints per load case.
    /// Kept as CSV in the robot's ZALDETOR::BC property and handed to SSM as such.
    /// </summary>
    public class BrakingCharacteristics {
        /// <summary>
        /// FromCsv reads the fields by position, f[0] to f[7], so this order and both methods have
        /// to change together.
        /// </summary>
        private const string Header = "joint,type,enabled,speed,extension,payload,distance,time";
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Load case, all values in percent.</summary>
        public struct Key : IEquatable<Key> {
            public int Speed { get; }
            public int Extension { get; }
            public int Payload { get; }

            public Key(int speed, int extension, int payload) {
                Speed = speed;
                Extension = extension;
                Payload = payload;
            }

            public bool Equals(Key other) => Speed == other.Speed && Extension == other.Extension && Payload == other.Payload;
            public override bool Equals(object obj) => obj is Key other && Equals(other);
            /// <summary>
            /// Puts the three fields in separate 10-bit ranges, so values from 0 to 1023 don't
            /// overlap; e.g. (100, 33, 100) gives 100 + 33792 + 104857600 = 104891492.
            /// </summary>
            public override int GetHashCode() => Speed ^ (Extension << 10) ^ (Payload << 20);
        }

        public class Joint {
            public string JointName { get; set; }
            public JointType JointType { get; set; }
            public bool Enabled { get; set; }
            public Dictionary<Key, double> StoppingDistances { get; } = new Dictionary<Key, double>();
            public Dictionary<Key, double> StoppingTimes { get; } = new Dictionary<Key, double>();
        }

        public List<Joint> JointData { get; } = new List<Joint>();

        public static BrakingCharacteristics FromCsv(string csv) {
            var bc = new BrakingCharacteristics();
            if(string.IsNullOrEmpty(csv))
                return bc;
            // The first non-empty line is skipped as the header without being checked, and the
            // empty entries that \r\n endings leave are dropped.
            foreach(var line in csv.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Skip(1)) {
                var f = line.Split(',');
                var joint = bc.JointData.Find(x => x.JointName == f[0]);
                if(joint == null) {
                    joint = new Joint { JointName = f[0] };
                    bc.JointData.Add(joint);
                }
                // Type and flag come from a joint's last row, so later rows overwrite earlier
                // ones; Enum.Parse throws on a name that isn't a JointType.
                joint.JointType = (JointType)Enum.Parse(typeof(JointType), f[1]);
                joint.Enabled = f[2] == "1";
                // An empty speed field marks a joint without values, as ToCsv writes it; such a
                // row only registers the joint.
                if(f[3] == "")
                    continue;
                var key = new Key(int.Parse(f[3], Inv), int.Parse(f[4], Inv), int.Parse(f[5], Inv));
                if(f[6] != "")
                    joint.StoppingDistances[key] = double.Parse(f[6], Inv);
                if(f[7] != "")
                    joint.StoppingTimes[key] = double.Parse(f[7], Inv);
            }
            return bc;
        }

        public string ToCsv() {
            var csv = new StringBuilder(Header).Append('\n');
            foreach(var joint in JointData) {
                var start = joint.JointName + "," + joint.JointType + "," + (joint.Enabled ? "1" : "0");
                // A load case found in either dictionary gets one row, and the value missing from
                // the other dictionary is left empty.
                var keys = joint.StoppingDistances.Keys.Union(joint.StoppingTimes.Keys).ToList();
                // A joint with no values still gets a row with five empty fields, so its name,
                // type and flag survive the round-trip.
                if(keys.Count == 0)
                    csv.Append(start).Append(",,,,,\n");
                foreach(var key in keys) {
                    csv.Append(string.Format(Inv, "{0},{1},{2},{3},{4},{5}\n", start, key.Speed, key.Extension, key.Payload,
                        Format(joint.StoppingDistances, key), Format(joint.StoppingTimes, key)));
                }
            }
            return csv.ToString();
        }

        private static string Format(Dictionary<Key, double> values, Key key) {
            if(!values.TryGetValue(key, out double value))
                return "";
            // Round-trip format, checked by parsing it back; if that doesn't give the same value,
            // G17 with 17 significant digits is written instead, e.g. 0.1 stays "0.1".
            var s = value.ToString("R", Inv);
            return double.Parse(s, Inv) == value ? s : value.ToString("G17", Inv);
        }
    }
}
