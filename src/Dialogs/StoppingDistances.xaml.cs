using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

using VisualComponents.Create3D;

namespace ZALDETOR.Dialogs {
    /// <summary>
    /// Interaction logic for StoppingDistances.xaml
    /// </summary>
    public partial class StoppingDistances : System.Windows.Controls.UserControl {
        /// <summary>
        /// Binds to itself. Extension and Entries raise no change notification, so whoever sets
        /// them must rebind, as ShowBC does.
        /// </summary>
        public StoppingDistances() {
            InitializeComponent();

            this.DataContext = this;
            Entries = new List<Entry>();
        }


        public int Extension { get; set; }

        /// <summary>
        /// Example: Extension 66 gives "Extension:\nI = 66%".
        /// </summary>
        public string Label => "Extension:\nI = " + Extension + "%";

        public List<Entry> Entries { get; set; } 

        /// <summary>
        /// One joint's distance and time for one load case, read from and written to the shared
        /// BrakingCharacteristics.
        /// </summary>
        public class Entry {
            public string JointName;
            public BrakingCharacteristics.Key Key;
            public BrakingCharacteristics BC;

            public Entry(string jointName, BrakingCharacteristics.Key key, BrakingCharacteristics bc) {
                JointName = jointName;
                Key = key;
                BC = bc;
            }

            public string StoppingDistance {
                get {
                    // A disabled joint walks back to the nearest enabled joint before it and shows
                    // that joint's values. Index 0 is used even when disabled. An unknown name
                    // gives -1, so nothing is shown or written.
                    var i = BC.JointData.FindIndex(x => x.JointName == JointName);
                    while(i > 0 && !BC.JointData[i].Enabled)
                        i--;
                    if(i >= 0) {
                        var joint = BC.JointData[i];
                        if(joint.StoppingDistances.TryGetValue(Key, out double dist)) {
                            if(joint.JointType == JointType.RevoluteJoint) { // convert to degrees
                                dist = ZALDETOR.CAShelper.Rad2Deg(dist);
                            }
                            // Three decimals at most, in the current culture; for example, 1.23456
                            // is shown as "1.235".
                            return string.Format("{0:0.###}", dist);
                        }
                    }
                    return null;
                }
                set {
                    var i = BC.JointData.FindIndex(x => x.JointName == JointName);
                    while(i > 0 && !BC.JointData[i].Enabled)
                        i--;
                    if(i >= 0) {
                        var joint = BC.JointData[i];
                        // Uses the current culture. Null becomes 0, and unparsable text throws.
                        var dist = Convert.ToDouble(value);
                        if(joint.JointType == JointType.RevoluteJoint) { // convert from degrees
                            dist = ZALDETOR.CAShelper.Deg2Rad(dist);
                        }
                        joint.StoppingDistances[Key] = dist;
                    }
                }
            }

            public string StoppingTime {
                get {
                    var i = BC.JointData.FindIndex(x => x.JointName == JointName);
                    while(i > 0 && !BC.JointData[i].Enabled)
                        i--;
                    if(i >= 0 && BC.JointData[i].StoppingTimes.TryGetValue(Key, out double time)) {
                        return string.Format("{0:0.###}", time);
                    }
                    return null;
                }
                set {
                    var i = BC.JointData.FindIndex(x => x.JointName == JointName);
                    while(i > 0 && !BC.JointData[i].Enabled)
                        i--;
                    if(i >= 0) {
                        BC.JointData[i].StoppingTimes[Key] = Convert.ToDouble(value);
                    }
                }
            }

            public string DistanceUnit {
                get {
                    var i = BC.JointData.FindIndex(x => x.JointName == JointName);
                    while(i > 0 && !BC.JointData[i].Enabled)
                        i--;
                    if(i >= 0) {
                        var item = BC.JointData[i];
                        // These types have no unit and show an empty string.
                        switch(item.JointType) {
                            case JointType.CartesianX:
                            case JointType.CartesianY:
                            case JointType.CartesianZ:
                            case JointType.CylindricalJoint:
                            case JointType.SphericalJoint:
                                break;
                            case JointType.RevoluteJoint:
                                return "°";
                            case JointType.PrismaticJoint:
                                return "m";
                        }
                    }
                    return "";
                }
            }

            public string TimeUnit {
                get {
                    return "s";
                }
            }
        }
    }
}
