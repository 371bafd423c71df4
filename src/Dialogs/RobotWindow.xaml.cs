/*
 * Window that holds a robot's URDF text and shows its braking characteristics as one
 * StoppingDistances view per load case. Assigning BC parses the CSV into bc, adds the robot's
 * joints if the CSV has none, and rebuilds the panel; reading BC serializes bc as it stands at
 * that moment.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ZALDETOR.Dialogs {
    /// <summary>
    /// Edits a robot's URDF and braking characteristics.
    /// </summary>
    public partial class RobotWindow : Window {
        private readonly CASrobot robot;
        /// <summary>
        /// Replaced on each BC assignment; the entries built in ShowBC are given this instance.
        /// </summary>
        private BrakingCharacteristics bc = new BrakingCharacteristics();

        public RobotWindow(CASrobot robot) {
            InitializeComponent();
            this.robot = robot;
        }

        public string URDF {
            get => UrdfBox.Text;
            set => UrdfBox.Text = value;
        }

        public string BC {
            get => bc.ToCsv();
            set {
                bc = BrakingCharacteristics.FromCsv(value);
                if(bc.JointData.Count == 0) {
                    // Empty or header-only CSV: one enabled entry per robot joint, translational
                    // joints as prismatic and every other joint as revolute, with no values yet.
                    foreach(var joint in robot.Joints) {
                        bc.JointData.Add(new BrakingCharacteristics.Joint {
                            JointName = joint.Name,
                            JointType = joint.Type == VisualComponents.Create3D.JointType.Translational ? JointType.PrismaticJoint : JointType.RevoluteJoint,
                            Enabled = true
                        });
                    }
                }
                ShowBC();
            }
        }

        private void ShowBC() {
            BCPanel.Children.Clear();

            var names = new StackPanel();
            // Spacer that puts the first name row 40 units below the top of the column; each name
            // row is 24 high.
            names.Children.Add(new TextBlock { Height = 40 });
            foreach(var joint in bc.JointData)
                names.Children.Add(new TextBlock { Height = 24, Padding = new Thickness(0, 4, 0, 0), Text = joint.JointName });
            BCPanel.Children.Add(names);

            // Load cases gathered across all joints, so every view gets an entry for each joint
            // even where that joint has no value for the case.
            var keys = bc.JointData.SelectMany(x => x.StoppingDistances.Keys.Concat(x.StoppingTimes.Keys)).Distinct().ToList();
            if(keys.Count == 0) // no values yet: the default load cases
                keys = new[] { 33, 66, 100 }.Select(x => new BrakingCharacteristics.Key(100, x, 100)).ToList();
            foreach(var key in keys.OrderBy(x => x.Extension).ThenBy(x => x.Speed).ThenBy(x => x.Payload)) {
                var view = new StoppingDistances {
                    Extension = key.Extension,
                    Entries = bc.JointData.Select(x => new StoppingDistances.Entry(x.JointName, key, bc)).ToList()
                };
                // the view binds to itself in its constructor, before Extension and Entries are set: bind again
                view.DataContext = null;
                view.DataContext = view;
                BCPanel.Children.Add(view);
            }
        }

        private void OK_Click(object sender, RoutedEventArgs e) {
            DialogResult = true;
        }
    }
}
