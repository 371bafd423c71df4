/*
 * Wraps one simulated robot component so that the external speed-and-separation library (the
 * static SSM class) can compute safety contours, safety and collision volumes, and
 * monitoring-volume states for it. The constructor creates or reattaches persistent properties,
 * subscribes to joint changes and registers the robot with SSM when its active flag is set. Joint
 * changes, pose changes, tool attachment and property edits all lead to UpdateSSM. UpdateSSM takes
 * the stored joint snapshot from UpdateJointStates, syncs attached tools and payload, recomputes
 * the safety volume, then redraws the nodes under the "ZALDETOR" child and recolors monitoring
 * volumes. The same state can also be serialized to an XML fragment in metres and radians.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.ComponentModel;
using System.IO;
using System.Globalization;
using System.Security;

using Caliburn.Micro;
using VisualComponents.Create3D;


namespace ZALDETOR
{

    public partial class CASrobot
    {
        /// <summary>
        /// The wrapped robot component; almost every member reads or writes its properties and
        /// nodes, so it must be assigned before CreateProperties runs.
        /// </summary>
        public ISimComponent m_component;

        // properties
        private IProperty<string> m_urdf;
        /// <summary>
        /// Braking-characteristics text, stored as a hidden persistent string property; it is only
        /// sent to SSM when non-empty.
        /// </summary>
        private IProperty<string> m_bc;
        /// <summary>
        /// Maximum payload in kg, as later code multiplies it by 1000 to compare with the payload
        /// property in g; taken from component metadata, then passed through URDF.MaxPayload with
        /// the stored URDF text.
        /// </summary>
        private double m_maxPayload;
        /// <summary>
        /// Reach taken from component metadata, then passed through URDF.MaxExtension with the
        /// stored URDF text; ToXml divides it by 1000 under a "mm to m" note, so it is held in mm.
        /// </summary>
        private double m_maxExtension;
        /// <summary>
        /// Name under which the robot was last registered with SSM; NamePropertyChanged needs this
        /// old value because the Name property already holds the new one when the event fires.
        /// </summary>
        private string m_name;

        // temporary data
        public Boolean SimulationIsRunning { get; set; }
        /// <summary>
        /// Timestamp of the last accepted joint snapshot, the reference for the numeric velocity in
        /// UpdateJointStates.
        /// </summary>
        private double m_lastTimestamp = 0.0;
        /// <summary>
        /// Last joint snapshot with positions as read from the joints and velocities from finite
        /// differences; it stays null until UpdateJointStates accepts a sample, and UpdateSSM does
        /// nothing until then.
        /// </summary>
        private List<JointState> m_lastJointStates = null;

        // SSM parameters
        private RobotParams m_robotParams = RobotParams.Default();
    
        /// <summary>
        /// Reads and writes the persisted SSM flag; with the property missing it reads false and
        /// writes are ignored, so callers need not check for it.
        /// </summary>
        public Boolean SSMActive
        {
            get
            {
                IProperty<bool> property = m_component.GetProperty(CASdefines.ssmActive) as IProperty<bool>;
                return property != null && property.Value;
            }
            set
            {
                IProperty<bool> property = m_component.GetProperty(CASdefines.ssmActive) as IProperty<bool>;
                if (property != null)
                    property.Value = value;
            }
        }

        /// <summary>
        /// Robot type string read from the component's "BOMname" property; it is empty without a
        /// component and serves as the type key in SSM and in URDF creation.
        /// </summary>
        public string RobotType
        {
            get
            {
                return m_component != null ? m_component.GetProperty("BOMname").Value.ToString() : "";
            }
        }

        /// <summary>
        /// Exposes the cached maximum payload; it does not reread metadata or URDF text.
        /// </summary>
        public double MaxPayload
        {
            get
            {
                return m_maxPayload;
            }
        }

        /// <summary>
        /// Exposes the cached reach; it is only refreshed by CreateProperties and EditURDF.
        /// </summary>
        public double MaxExtension
        {
            get
            {
                return m_maxExtension;
            }
        }

        /// <summary>
        /// SSM identifies robots by this name, so setting it goes through the Name property and so
        /// through NamePropertyChanged, which re-registers the robot.
        /// </summary>
        public string RobotName
        {
            get
            {
                return m_component != null ? m_component.Name : "";
            }
            set
            {
                if (m_component != null)
                    m_component.Name = value;
            }
        }

        /// <summary>
        /// Joints of the robot controller; this assumes the component has a robot with a
        /// controller.
        /// </summary>
        public IList<IJoint> Joints
        {
            get
            {
                return m_component.GetRobot().RobotController.Joints;
            }
        }

        /// <summary>
        /// Currently selected sensor entry, or empty when the property is missing.
        /// </summary>
        public string SensorName
        {
            get
            {
                IProperty<string> property = m_component.GetProperty(CASdefines.sensorName) as IProperty<string>;
                if (property != null)
                    return property.Value;
                return "";
            }
        }

        /// <summary>
        /// Builds sensor parameters by starting from the defaults and overriding each field whose
        /// property exists. C and Z_S are divided by 1000, so a C property of 250 becomes 0.25; T_R
        /// is copied unscaled.
        /// </summary>
        public SensorParams SensorParams
        {
            get
            { 
                SensorParams sensorParams = ZALDETOR.SensorParams.Default();

                IProperty propertyC = m_component.GetProperty(CASdefines.sensorC);
                if (propertyC != null)
                    sensorParams.C = System.Convert.ToDouble(propertyC.Value) / 1000.0;

                IProperty propertyZ_S = m_component.GetProperty(CASdefines.sensorZ_S);
                if (propertyZ_S != null)
                    sensorParams.Z_S = System.Convert.ToDouble(propertyZ_S.Value) / 1000.0;

                IProperty propertyT_R = m_component.GetProperty(CASdefines.sensorT_R);
                if (propertyT_R != null)
                    sensorParams.T_R = System.Convert.ToDouble(propertyT_R.Value);

                // Any property that is missing leaves its default value in place.
                return sensorParams;
            }
            // Inverse of the getter: C and Z_S are multiplied by 1000 before storing, so 0.25 is
            // written back as 250. Each write raises PropertyChanged and so reaches
            // OnSensorPropertyChanged.
            set
            {
                // Only double-typed properties are written; a property of any other type is
                // skipped without error.
                IProperty<double> propertyC = m_component.GetProperty(CASdefines.sensorC) as IProperty<double>;
                if (propertyC != null)
                    propertyC.Value = value.C * 1000.0;

                IProperty<double> propertyZ_S = m_component.GetProperty(CASdefines.sensorZ_S) as IProperty<double>;
                if (propertyZ_S != null)
                    propertyZ_S.Value = value.Z_S * 1000.0;

                IProperty<double> propertyT_R = m_component.GetProperty(CASdefines.sensorT_R) as IProperty<double>;
                if (propertyT_R != null)
                    propertyT_R.Value = value.T_R;
            }
        }

        /// <summary>
        /// Root node of all safety visuals; null while SSM is inactive, because RemoveSafetyAreas
        /// deletes it.
        /// </summary>
        public ISimNode CASnode
        {
            get
            {
                return m_component.FindNode("ZALDETOR");
            }
        }

        /// <summary>
        /// Order matters: properties must exist before the SSMActive getter can read the flag, and
        /// the joint-change handler is subscribed before initialization so later pose edits update
        /// SSM.
        /// </summary>
        public CASrobot(ISimComponent robot)
        {
            // initialize data
            SimulationIsRunning = false;

            // initialize component
            m_component = robot;
            // Creates or reattaches all properties and computes the maximum payload and reach
            // before anything reads them.
            CreateProperties();

            ((m_component.GetRobot().RobotController) as IServoController).DofValueChanged += OnDofValueChanged;

            // The flag is written back with the result, so a failed initialization would switch
            // SSM off again; InitializeSSM as shown always returns true.
            if (SSMActive)
                SSMActive = InitializeSSM();
        }

        /// <summary>
        /// Generates URDF text from the robot type, the component and the cached limits; it is used
        /// only when no embedded text and no known type exist.
        /// </summary>
        public string CreateURDF()
        {
            return URDF.Create(RobotType, m_component, MaxPayload, MaxExtension, 0);
        }
        /// <summary>
        /// Drops properties under older names so that saved components do not show stale entries
        /// next to the current ones.
        /// </summary>
        protected void RemoveDeprecatedProperties()
        {
            // remove deprecated properties
            IProperty propertySPobsolete = m_component.GetProperty("ZALDETOR::Current Safety Volume");
            if (propertySPobsolete != null)
                m_component.Properties.Remove(propertySPobsolete);
            IProperty propertySP = m_component.GetProperty("ZALDETOR::Current Safety Area");
            if (propertySP != null)
                m_component.Properties.Remove(propertySP);
            IProperty propertyAP = m_component.GetProperty("ZALDETOR::Accumulated Safety Area");
            if (propertyAP != null)
                m_component.Properties.Remove(propertyAP);
        }

        /// <summary>
        /// Idempotent setup: each property is looked up first and only created if missing, then its
        /// handler and editability are set. Reopening a saved component therefore keeps user
        /// values. Editability of the SSM-related properties follows the SSM flag, and payload
        /// editing is also gated by the auto flag and the license.
        /// </summary>
        protected void CreateProperties()
        {
            // Runs first so that the old properties are gone before the current ones are ordered.
            RemoveDeprecatedProperties();

            // get name property
            IProperty<string> propertyName = m_component.GetProperty("Name") as IProperty<string>;
            // Keeping the current name lets a later rename remove the robot from SSM under its old
            // name.
            propertyName.PropertyChanged += NamePropertyChanged;
            m_name = propertyName.Value;

            // safety enabled property
            IProperty<bool> propertySSM = m_component.GetProperty(CASdefines.ssmActive) as IProperty<bool>;
            // A newly created flag defaults to off; it persists so that the robot is re-registered
            // when the layout is reopened.
            if (propertySSM == null)
            {
                propertySSM = m_component.CreateProperty(typeof(bool), PropertyConstraintType.None, CASdefines.ssmActive) as IProperty<bool>;
                propertySSM.IsPersistent = true;
            }
            // Toggling the flag registers or removes the robot in SSM and switches the editability
            // of the dependent properties.
            propertySSM.PropertyChanged += SsmActivePropertyChanged;

            // urdf property
            if (m_urdf == null)
                m_urdf = m_component.GetProperty(CASdefines.urdf) as IProperty<string>;
            // The URDF text is hidden and locked in the property grid; it is changed only through
            // the EditURDF dialog.
            if (m_urdf == null)
            {
                m_urdf = m_component.CreateProperty(typeof(string), PropertyConstraintType.None, CASdefines.urdf) as IProperty<string>;
                m_urdf.IsPersistent = true;
                m_urdf.IsVisible = false;
            }
            // These locks are applied on every load, not only when the property is first created.
            m_urdf.IsEditableDuringSimulation = false;
            m_urdf.IsEditableWhenConnected = false;
            m_urdf.IsEditableWhenDisconnected = false;

            // max reach
            if (m_component != null && m_component.ComponentMetadata != null)
            {
                // Metadata reach is the starting value; the next step passes it, with the URDF
                // text, to URDF.MaxExtension.
                m_maxExtension = m_component.ComponentMetadata.Reach;
            }
            // This block must follow the m_urdf lookup above, since it reads the stored URDF text.
            if (m_urdf != null && m_urdf.Value != null)
            {
                // The metadata value goes in as the second argument, and the result replaces the
                // cached reach.
                m_maxExtension = URDF.MaxExtension(m_urdf.Value, m_maxExtension);
            }

            // max payload
            if (m_component != null && m_component.ComponentMetadata != null)
            {
                // Same two-step scheme as the reach: metadata first, then URDF.MaxPayload with the
                // URDF text.
                m_maxPayload = m_component.ComponentMetadata.MaxPayload;
            }
            if (m_urdf != null && m_urdf.Value != null)
            {
                // MaxPayload must be final here, because the payload property below takes its
                // allowed maximum from it.
                m_maxPayload = URDF.MaxPayload(m_urdf.Value, m_maxPayload);
            }

            // braking characteristics property
            if (m_bc == null)
                m_bc = m_component.GetProperty(CASdefines.bc) as IProperty<string>;
            // Braking characteristics are stored like the URDF text: hidden, persistent and
            // editable only through the dialog.
            if (m_bc == null)
            {
                m_bc = m_component.CreateProperty(typeof(string), PropertyConstraintType.None, CASdefines.bc) as IProperty<string>;
                m_bc.IsPersistent = true;
                m_bc.IsVisible = false;
            }
            // The grid locks are reapplied on every load, as for the URDF property.
            m_bc.IsEditableDuringSimulation = false;
            m_bc.IsEditableWhenConnected = false;
            m_bc.IsEditableWhenDisconnected = false;

            // show collision volume property
            IProperty<bool> propertyShowCollisionVolume = m_component.GetProperty(CASdefines.showCollisionVolume) as IProperty<bool>;
            // Display toggles default to hidden for the collision volume; each toggle is editable
            // only while SSM is active.
            if (propertyShowCollisionVolume == null)
            {
                propertyShowCollisionVolume = m_component.CreateProperty(typeof(bool), PropertyConstraintType.None, CASdefines.showCollisionVolume) as IProperty<bool>;
                // The initial value is set only on creation, so saved choices survive reloading.
                propertyShowCollisionVolume.Value = false;
                propertyShowCollisionVolume.IsPersistent = true;
            }
            // Toggling visibility calls UpdateSSM, because UpdateSafetyAreas only computes
            // geometry for visible nodes.
            propertyShowCollisionVolume.PropertyChanged += ShowCollisionVolumePropertyChanged;
            // Editability follows the SSM flag as it is at load time; SsmActivePropertyChanged
            // keeps it in step afterwards.
            propertyShowCollisionVolume.IsEditableWhenConnected = propertySSM.Value;
            propertyShowCollisionVolume.IsEditableWhenDisconnected = propertySSM.Value;

            // show current safety volume property
            IProperty<bool> propertyShowCurrentSafetyVolume = m_component.GetProperty(CASdefines.showCurrentSafetyVolume) as IProperty<bool>;
            // The current safety volume also starts hidden.
            if (propertyShowCurrentSafetyVolume == null)
            {
                propertyShowCurrentSafetyVolume = m_component.CreateProperty(typeof(bool), PropertyConstraintType.None, CASdefines.showCurrentSafetyVolume) as IProperty<bool>;
                propertyShowCurrentSafetyVolume.Value = false;
                propertyShowCurrentSafetyVolume.IsPersistent = true;
            }
            propertyShowCurrentSafetyVolume.PropertyChanged += ShowSafetyVolumePropertyChanged;
            propertyShowCurrentSafetyVolume.IsEditableWhenConnected = propertySSM.Value;
            propertyShowCurrentSafetyVolume.IsEditableWhenDisconnected = propertySSM.Value;

            // show current safety area property
            IProperty<bool> propertyShowCurrentSafetyArea = m_component.GetProperty(CASdefines.showCurrentSafetyArea) as IProperty<bool>;
            // Current safety areas start visible, unlike the two volumes.
            if (propertyShowCurrentSafetyArea == null)
            {
                propertyShowCurrentSafetyArea = m_component.CreateProperty(typeof(bool), PropertyConstraintType.None, CASdefines.showCurrentSafetyArea) as IProperty<bool>;
                // Only newly created properties get this default.
                propertyShowCurrentSafetyArea.Value = true;
                propertyShowCurrentSafetyArea.IsPersistent = true;
            }
            propertyShowCurrentSafetyArea.PropertyChanged += ShowSafetyContourPropertyChanged;
            propertyShowCurrentSafetyArea.IsEditableWhenConnected = propertySSM.Value;
            propertyShowCurrentSafetyArea.IsEditableWhenDisconnected = propertySSM.Value;

            // show accumulated safety area property
            IProperty<bool> propertyShowAccumulatedSafetyArea = m_component.GetProperty(CASdefines.showAccumulatedSafetyArea) as IProperty<bool>;
            // Accumulated areas also start visible; while shown, monitoring volumes display their
            // accumulated state.
            if (propertyShowAccumulatedSafetyArea == null)
            {
                propertyShowAccumulatedSafetyArea = m_component.CreateProperty(typeof(bool), PropertyConstraintType.None, CASdefines.showAccumulatedSafetyArea) as IProperty<bool>;
                propertyShowAccumulatedSafetyArea.Value = true;
                propertyShowAccumulatedSafetyArea.IsPersistent = true;
            }
            propertyShowAccumulatedSafetyArea.PropertyChanged += ShowAccumulatedSafetyContourPropertyChanged;
            propertyShowAccumulatedSafetyArea.IsEditableWhenConnected = propertySSM.Value;
            propertyShowAccumulatedSafetyArea.IsEditableWhenDisconnected = propertySSM.Value;

            // sensor name property
            IProperty<string> propertySensorName = m_component.GetProperty(CASdefines.sensorName) as IProperty<string>;
            // A list-constrained property; its allowed values are filled by
            // UpdateAllowedSensorNames.
            if (propertySensorName == null)
            {
                // The List constraint limits the value to the entries supplied later.
                propertySensorName = m_component.CreateProperty(typeof(string), PropertyConstraintType.List, CASdefines.sensorName) as IProperty<string>;
                propertySensorName.IsPersistent = true;
            }
            // One shared handler for the name and the three parameters; it uses a reentrancy
            // guard, because changing one of them writes the others.
            propertySensorName.PropertyChanged += OnSensorPropertyChanged;
            propertySensorName.IsEditableWhenConnected = propertySSM.Value;
            propertySensorName.IsEditableWhenDisconnected = propertySSM.Value;

            // sensor C property
            IProperty<double> propertySensorC = m_component.GetProperty(CASdefines.sensorC) as IProperty<double>;
            // C and Z_S are stored as distances with unit magnitude 1, from 0 to 10000; the
            // SensorParams getter divides them by 1000.
            if (propertySensorC == null)
            {
                propertySensorC = m_component.CreateProperty(typeof(double), PropertyConstraintType.Range, CASdefines.sensorC) as IProperty<double>;
                propertySensorC.IsPersistent = true;
            }
            // Quantity, range and unit are reapplied on every load, not only on creation.
            propertySensorC.SetQuantity("Distance");
            propertySensorC.AllowedMinimum = 0;
            propertySensorC.AllowedMaximum = 10000;
            propertySensorC.SetUnitMagnitude(1);
            propertySensorC.PropertyChanged += OnSensorPropertyChanged;
            propertySensorC.IsEditableWhenConnected = propertySSM.Value;
            propertySensorC.IsEditableWhenDisconnected = propertySSM.Value;

            // sensor Z_S property
            IProperty<double> propertySensorZ_S = m_component.GetProperty(CASdefines.sensorZ_S) as IProperty<double>;
            if (propertySensorZ_S == null)
            {
                propertySensorZ_S = m_component.CreateProperty(typeof(double), PropertyConstraintType.Range, CASdefines.sensorZ_S) as IProperty<double>;
                propertySensorZ_S.IsPersistent = true;
            }
            propertySensorZ_S.SetQuantity("Distance");
            propertySensorZ_S.AllowedMinimum = 0;
            propertySensorZ_S.AllowedMaximum = 10000;
            propertySensorZ_S.SetUnitMagnitude(1);
            propertySensorZ_S.PropertyChanged += OnSensorPropertyChanged;
            propertySensorZ_S.IsEditableWhenConnected = propertySSM.Value;
            propertySensorZ_S.IsEditableWhenDisconnected = propertySSM.Value;

            // sensor T_R property
            IProperty<double> propertySensorT_R = m_component.GetProperty(CASdefines.sensorT_R) as IProperty<double>;
            if (propertySensorT_R == null)
            {
                propertySensorT_R = m_component.CreateProperty(typeof(double), PropertyConstraintType.Range, CASdefines.sensorT_R) as IProperty<double>;
                propertySensorT_R.IsPersistent = true;
            }
            // T_R is stored as a time with unit magnitude 0.001, also limited to 0..10000.
            propertySensorT_R.SetQuantity("Time");
            propertySensorT_R.AllowedMinimum = 0;
            propertySensorT_R.AllowedMaximum = 10000;
            // The SensorParams getter copies T_R unscaled.
            propertySensorT_R.SetUnitMagnitude(0.001);
            propertySensorT_R.PropertyChanged += OnSensorPropertyChanged;
            propertySensorT_R.IsEditableWhenConnected = propertySSM.Value;
            propertySensorT_R.IsEditableWhenDisconnected = propertySSM.Value;

            // payload auto property
            IProperty<bool> propertyPayloadAuto = m_component.GetProperty(CASdefines.payloadAuto) as IProperty<bool>;
            // Auto payload defaults to off; when on, the payload is computed from the masses of
            // attached tools.
            if (propertyPayloadAuto == null)
            {
                propertyPayloadAuto = m_component.CreateProperty(typeof(bool), PropertyConstraintType.None, CASdefines.payloadAuto) as IProperty<bool>;
                propertyPayloadAuto.Value = false;
                propertyPayloadAuto.IsPersistent = true;
            }
            propertyPayloadAuto.PropertyChanged += PayloadPropertyChanged;
            propertyPayloadAuto.IsEditableWhenConnected = propertySSM.Value;
            propertyPayloadAuto.IsEditableWhenDisconnected = propertySSM.Value;
            // Without a valid license, auto payload is forced off and locked in every state,
            // including during simulation.
            if (!SSM.LicenseValid())
            {
                propertyPayloadAuto.Value = false;
                propertyPayloadAuto.IsEditableWhenConnected = false;
                propertyPayloadAuto.IsEditableWhenDisconnected = false;
                propertyPayloadAuto.IsEditableDuringSimulation = false;
            }

            // payload property
            IProperty<double> propertyPayload = m_component.GetProperty(CASdefines.payload) as IProperty<double>;
            // The payload value is displayed in the Mass quantity with unit magnitude 1000, as set
            // below.
            if (propertyPayload == null)
            {
                propertyPayload = m_component.CreateProperty(typeof(double), PropertyConstraintType.None, CASdefines.payload) as IProperty<double>;
                propertyPayload.IsPersistent = true;
            }
            propertyPayload.SetQuantity("Mass");
            propertyPayload.AllowedMinimum = 0;
            // Example: MaxPayload 5 kg gives an allowed maximum of 5000.
            propertyPayload.AllowedMaximum = MaxPayload * 1000.0; // kg to g
            propertyPayload.SetUnitMagnitude(1000);
            propertyPayload.PropertyChanged += PayloadPropertyChanged;
            // Manual editing requires SSM to be active and auto payload to be off.
            propertyPayload.IsEditableWhenConnected = propertySSM.Value && !propertyPayloadAuto.Value;
            propertyPayload.IsEditableWhenDisconnected = propertySSM.Value && !propertyPayloadAuto.Value;
            // In auto mode the value is recomputed from the tools on load; CalculatePayload may
            // create missing mass properties on the tools.
            if (propertyPayloadAuto.Value)
            {
                propertyPayload.Value = CalculatePayload();
            }
            // An invalid license locks manual payload editing too, even in the cases the lines
            // above allowed.
            if (!SSM.LicenseValid())
            {
                propertyPayload.IsEditableWhenConnected = false;
                propertyPayload.IsEditableWhenDisconnected = false;
                propertyPayload.IsEditableDuringSimulation = false;
            }

            // clear accumulated safety area property
            IButtonProperty propertyClearCSA = m_component.GetProperty(CASdefines.clearButton) as IButtonProperty;
            // A button that is not persistent, so it is created again on each load; clicking it
            // clears both accumulated contours and resets monitoring states.
            if (propertyClearCSA == null)
            {
                propertyClearCSA = m_component.CreateProperty(typeof(IButtonProperty), PropertyConstraintType.None, CASdefines.clearButton) as IButtonProperty;
                // Not persisted, unlike the other properties here.
                propertyClearCSA.IsPersistent = false;
            }
            // Subscribed on each call of CreateProperties; the constructor calls it once per
            // instance.
            propertyClearCSA.OnClick += ClearAccumulatedSafetyAreaButtonOnClick;
            propertyClearCSA.IsEditableWhenConnected = propertySSM.Value;
            propertyClearCSA.IsEditableWhenDisconnected = propertySSM.Value;

            // edit button property
            IButtonProperty propertyEdit = m_component.GetProperty(CASdefines.editButton) as IButtonProperty;
            // The edit button stays usable in every state, including simulation, because it opens
            // the URDF and braking dialog.
            if (propertyEdit == null)
            {
                propertyEdit = m_component.CreateProperty(typeof(IButtonProperty), PropertyConstraintType.None, CASdefines.editButton) as IButtonProperty;
                propertyEdit.IsPersistent = false;
            }
            // EditURDF is the only path by which the hidden URDF and braking properties are
            // changed.
            propertyEdit.OnClick += EditURDF;
            propertyEdit.IsEditableWhenDisconnected = true;
            propertyEdit.IsEditableWhenConnected = true;
            propertyEdit.IsEditableDuringSimulation = true;

            // set order of properties
            propertySSM.Order = 10;
            // Order values set the display sequence in the property grid.
            propertyShowCurrentSafetyArea.Order = 20;
            propertyShowCurrentSafetyVolume.Order = 30;
            propertyShowCollisionVolume.Order = 40;
            propertyShowAccumulatedSafetyArea.Order = 50;
            propertySensorName.Order = 60;
            propertySensorC.Order = 70;
            propertySensorZ_S.Order = 80;
            propertySensorT_R.Order = 90;
            propertyPayloadAuto.Order = 100;
            propertyPayload.Order = 110;
            propertyClearCSA.Order = 130;
            propertyEdit.Order = 140;
        }
        /// <summary>
        /// Registers the robot with SSM unless a robot of that name is already there, then always
        /// refreshes pose, braking characteristics, safety visuals and tool hooks. The URDF source
        /// is chosen in order: embedded text, then a type SSM already knows (an empty string is
        /// passed), else newly generated text that is also saved into the property. Returns true in
        /// every path shown.
        /// </summary>
        protected Boolean InitializeSSM()
        {
            // check whether SSM robot already exists
            if (SSM.ExistsRobot(RobotName))
            {
                // already done
                SSMPlugin.AppendMessage("SSM already initialized for robot " + RobotName + " of type " + RobotType);
            }
            else
            {
                // get urdf
                string urdf = m_urdf.Value;

                // determine how to create robot
                if (urdf.Length > 0)
                {
                    // Non-empty embedded text wins over any type SSM already knows.
                    SSMPlugin.AppendMessage("using embedded URDF string for robot of type '" + RobotType + "'");
                }
                else if (SSM.ExistsType(RobotType))
                {
                    // The empty URDF string is passed on, and SSM uses what it already holds for
                    // this type.
                    SSMPlugin.AppendMessage("using existing URDF file for robot of type '" + RobotType + "'");
                }
                else
                {
                    // Last resort: generate URDF text from the component.
                    SSMPlugin.AppendMessage("creating new URDF for robot of type '" + RobotType + "'");
                    // Generation uses the cached MaxPayload and MaxExtension, so CreateProperties
                    // must have run before this.
                    urdf = CreateURDF();
                    // Storing the generated text in the persistent property means later loads take
                    // the embedded branch.
                    m_urdf.Value = urdf;
                }

                // create robot
                SSM.CreateRobot(RobotName, RobotType, urdf);
                // Global parameters are applied right after creation, so every newly registered
                // robot receives them.
                SSMParams ssmParams = SSMPlugin.GetSSMParams();
                SSM.SetParams(RobotName, ref ssmParams);
                SSMPlugin.AppendMessage("SSM initialized for robot " + RobotName + " of type " + RobotType);
            }

            // set robot pose
            SSM.SetRobotPose(RobotName, m_component.TransformationInWorld);

            // register transformation change
            m_component.TransformationChanged -= PoseChanged;
            // Removing first keeps a single subscription when InitializeSSM runs again after a
            // rename or re-enable.
            m_component.TransformationChanged += PoseChanged;

            // apply braking characteristics
            string bc = m_bc.Value;
            // An empty string leaves SSM's braking data for this robot unchanged.
            if (bc.Length > 0)
            {
                SSM.SetBrakingCharacteristics(RobotName, bc);
            }

            // initialize Safety Contour
            CreateSafetyAreas();

            // register attached tool
            IOneToOneInterface tool = m_component.FindBehavior("Tool") as IOneToOneInterface;
            // Only a tool interface with a connected node is tracked; other robots simply have no
            // payload hooks.
            if (tool != null && tool.Node != null)
            {
                // add handler for potential changes of payload
                tool.Node.ChildAdded -= PayloadAdded;
                // The same remove-then-add pattern avoids double handlers on repeated
                // initialization.
                tool.Node.ChildAdded += PayloadAdded;
                // Tools attached before initialization need their removal handler too, because
                // PayloadAdded only covers later additions.
                foreach (ISimNode node in tool.Node.Children)
                {
                    // Detaching a tool fires ParentChanged, which requests a scene update.
                    node.ParentChanged -= PayloadRemoved;
                    node.ParentChanged += PayloadRemoved;
                }
            }

            // Outside simulation the scene is computed at once from the current pose; during
            // simulation the update cycle does this.
            if (!SimulationIsRunning)
            {
                UpdateJointStates(0.0);
                UpdateSSM();
            }

            // Callers store this in SSMActive, so returning false would switch SSM off.
            return true;
        }

        /// <summary>
        /// Finds or creates the "ZALDETOR" root and its six visual children: current, sensor,
        /// accumulated and accumulated-sensor contours, plus safety and collision volumes. Existing
        /// nodes are reused, so calling this again does not duplicate them. Visibility of each node
        /// is taken from its display property.
        /// </summary>
        protected void CreateSafetyAreas()
        {
            // find or create root node
            ISimNode zaldetorRoot = m_component.FindNode("ZALDETOR");
            // The root is a child of the component, so the contours move with it; its own
            // transform serves as the projection plane.
            if (zaldetorRoot == null)
                zaldetorRoot = m_component.AddChild("ZALDETOR", false);

            // update safety area projections when the projection plane changes
            zaldetorRoot.TransformationChanged += ProjectionPlaneChanged;

            // find or create current safety contour
            ISimNode zaldetorCurrentContour = zaldetorRoot.Component.FindNode(CASdefines.safetyContour);
            // Each node is looked up by name first, so a saved layout's nodes are reused.
            if (zaldetorCurrentContour == null)
            {
                // Contours get distinct numeric arguments and colors; red marks the current area.
                zaldetorCurrentContour = Contour.Create(CASdefines.safetyContour, zaldetorRoot, 4.0);
                Contour.SetMaterial(zaldetorCurrentContour, IoC.Get<IApplication>().FindMaterial("red", false));
            }
            // Both current contours follow the same show-current-area property.
            zaldetorCurrentContour.IsVisible = (m_component.GetProperty(CASdefines.showCurrentSafetyArea) as IProperty<bool>).Value;

            // find or create sensor contour
            ISimNode zaldetorSensorContour = zaldetorRoot.Component.FindNode(CASdefines.safetyContourSensor);
            // The sensor contour uses the selected sensor's parameters instead of the defaults.
            if (zaldetorSensorContour == null)
            {
                zaldetorSensorContour = Contour.Create(CASdefines.safetyContourSensor, zaldetorRoot, 3.0);
                Contour.SetMaterial(zaldetorSensorContour, IoC.Get<IApplication>().FindMaterial("orange", false));
            }
            zaldetorSensorContour.IsVisible = (m_component.GetProperty(CASdefines.showCurrentSafetyArea) as IProperty<bool>).Value;

            // find or create accumulated safety contour
            ISimNode zaldetorAccumulatedContour = zaldetorRoot.Component.FindNode(CASdefines.safetyContourAccumulated);
            // Accumulated contours grow during simulation and are cleared by
            // ClearAccumulatedSafetyAreas or by pose and plane changes.
            if (zaldetorAccumulatedContour == null)
            {
                zaldetorAccumulatedContour = Contour.Create(CASdefines.safetyContourAccumulated, zaldetorRoot, 2.0);
                Contour.SetMaterial(zaldetorAccumulatedContour, IoC.Get<IApplication>().FindMaterial("light_red", false));
            }
            zaldetorAccumulatedContour.IsVisible = (m_component.GetProperty(CASdefines.showAccumulatedSafetyArea) as IProperty<bool>).Value;

            // The accumulated sensor contour also provides the area value written in
            // UpdateSafetyAreas.
            ISimNode zaldetorSensorAccContour = zaldetorRoot.Component.FindNode(CASdefines.safetyContourSensorAccumulated);
            if (zaldetorSensorAccContour == null)
            {
                zaldetorSensorAccContour = Contour.Create(CASdefines.safetyContourSensorAccumulated, zaldetorRoot, 1.0);
                Contour.SetMaterial(zaldetorSensorAccContour, IoC.Get<IApplication>().FindMaterial("light_orange", false));
            }
            zaldetorSensorAccContour.IsVisible = (m_component.GetProperty(CASdefines.showAccumulatedSafetyArea) as IProperty<bool>).Value;

            // find or create current safety volume (as cube)
            ISimNode zaldetorSafetyVolume = zaldetorRoot.Component.FindNode(CASdefines.safetyVolume);
            // The safety volume takes its material from Volume.Create; only the collision volume
            // gets an explicit material here.
            if (zaldetorSafetyVolume == null)
            {
                zaldetorSafetyVolume = Volume.Create(CASdefines.safetyVolume, zaldetorRoot);
            }
            // Using the inverse of the root's reference transform cancels the root's offset, so
            // the volume's frame coincides with the component's, not with the projection plane.
            zaldetorSafetyVolume.TransformationInReference = zaldetorRoot.TransformationInReference.Inverse();
            zaldetorSafetyVolume.IsVisible = (m_component.GetProperty(CASdefines.showCurrentSafetyVolume) as IProperty<bool>).Value;

            // find or create collision volume (as cube)
            ISimNode zaldetorCollisionVolume = zaldetorRoot.Component.FindNode(CASdefines.collisionVolume);
            // Collision volume, set up like the safety volume.
            if (zaldetorCollisionVolume == null)
            {
                zaldetorCollisionVolume = Volume.Create(CASdefines.collisionVolume, zaldetorRoot);
                Volume.SetMaterial(zaldetorCollisionVolume, IoC.Get<IApplication>().FindMaterial("red", false));
            }
            // This must be redone whenever the root moves; ProjectionPlaneChanged does so.
            zaldetorCollisionVolume.TransformationInReference = zaldetorRoot.TransformationInReference.Inverse();
            zaldetorCollisionVolume.IsVisible = (m_component.GetProperty(CASdefines.showCollisionVolume) as IProperty<bool>).Value;
        }
        /// <summary>
        /// Deleting the root removes all six visuals at once; a missing root is ignored.
        /// </summary>
        protected void RemoveSafetyAreas()
        {
            // The same name is used by CreateSafetyAreas and every lookup in this class.
            ISimNode node = m_component.FindNode("ZALDETOR");
            if (node != null)
                node.Delete();
        }

        //--------------
        // handlers
        //--------------
        private void SsmActivePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The handler fires for any property change notification; only changes of the value
            // itself are acted on.
            if (e.PropertyName != "Value")
                return;

            // update robot in SSM
            if (SSMActive)
            {
                SSMActive = InitializeSSM();
            }
            else
            {
                // remove robot
                SSM.RemoveRobot(RobotName);

                // update visualization
                RemoveSafetyAreas();
            }

            // update editability of related properties
            Boolean editable = SSMActive;
            (m_component.GetProperty(CASdefines.showCollisionVolume) as IComponentProperty).IsEditableWhenConnected = editable;
            (m_component.GetProperty(CASdefines.showCollisionVolume) as IComponentProperty).IsEditableWhenDisconnected = editable;
            (m_component.GetProperty(CASdefines.showCurrentSafetyVolume) as IComponentProperty).IsEditableWhenConnected = editable;
            (m_component.GetProperty(CASdefines.showCurrentSafetyVolume) as IComponentProperty).IsEditableWhenDisconnected = editable;
            (m_component.GetProperty(CASdefines.showCurrentSafetyArea) as IComponentProperty).IsEditableWhenConnected = editable;
            (m_component.GetProperty(CASdefines.showCurrentSafetyArea) as IComponentProperty).IsEditableWhenDisconnected = editable;
            (m_component.GetProperty(CASdefines.showAccumulatedSafetyArea) as IComponentProperty).IsEditableWhenConnected = editable;
            (m_component.GetProperty(CASdefines.showAccumulatedSafetyArea) as IComponentProperty).IsEditableWhenDisconnected = editable;
            // Same editability rules as CreateProperties, reapplied now that the flag has changed.
            IComponentProperty propertyClearCSA = m_component.GetProperty(CASdefines.clearButton) as IComponentProperty;
            propertyClearCSA.IsEditableWhenConnected = editable;
            propertyClearCSA.IsEditableWhenDisconnected = editable;
            // The sensor name and parameters are editable only while SSM is active.
            IComponentProperty propertySensorName = m_component.GetProperty(CASdefines.sensorName) as IComponentProperty;
            propertySensorName.IsEditableWhenConnected = editable;
            propertySensorName.IsEditableWhenDisconnected = editable;
            IComponentProperty propertySensorC = m_component.GetProperty(CASdefines.sensorC) as IComponentProperty;
            propertySensorC.IsEditableWhenConnected = editable;
            propertySensorC.IsEditableWhenDisconnected = editable;
            IComponentProperty propertySensorZ_S = m_component.GetProperty(CASdefines.sensorZ_S) as IComponentProperty;
            propertySensorZ_S.IsEditableWhenConnected = editable;
            propertySensorZ_S.IsEditableWhenDisconnected = editable;
            IComponentProperty propertySensorT_R = m_component.GetProperty(CASdefines.sensorT_R) as IComponentProperty;
            propertySensorT_R.IsEditableWhenConnected = editable;
            propertySensorT_R.IsEditableWhenDisconnected = editable;
            IComponentProperty propertyPayloadAuto = m_component.GetProperty(CASdefines.payloadAuto) as IComponentProperty;
            propertyPayloadAuto.IsEditableWhenConnected = editable;
            propertyPayloadAuto.IsEditableWhenDisconnected = editable;
            IComponentProperty propertyPayload = m_component.GetProperty(CASdefines.payload) as IComponentProperty;
            // Manual payload also needs auto mode off.
            propertyPayload.IsEditableWhenConnected = editable && ! (propertyPayloadAuto as IProperty<bool>).Value;
            propertyPayload.IsEditableWhenDisconnected = editable && ! (propertyPayloadAuto as IProperty<bool>).Value;
            // The license gate overrides everything above, as in CreateProperties.
            if (!SSM.LicenseValid())
            {
                propertyPayloadAuto.IsEditableWhenConnected = false;
                propertyPayloadAuto.IsEditableWhenDisconnected = false;
                propertyPayloadAuto.IsEditableDuringSimulation = false;
                propertyPayload.IsEditableWhenConnected = false;
                propertyPayload.IsEditableWhenDisconnected = false;
                propertyPayload.IsEditableDuringSimulation = false;
            }
        }
        /// <summary>
        /// Renames the robot in SSM by removing the old registration and, if active, registering
        /// again under the new name.
        /// </summary>
        private void NamePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "Value")
                return;

            // m_name still holds the name from before the rename; RobotName already returns the
            // new one.
            SSM.RemoveRobot(m_name);
            // Stored before re-initialization, so the next rename removes the right entry.
            m_name = RobotName;
            // The return value is not written back here, unlike in the constructor.
            if (SSMActive)
                InitializeSSM();
        }
        /// <summary>
        /// Shows or hides both current contours, then recomputes, because hidden contours are not
        /// updated and could be stale.
        /// </summary>
        private void ShowSafetyContourPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only value changes are handled.
            if (e.PropertyName != "Value")
                return;

            // update current safety areas
            ISimNode zaldetorNode = m_component.FindNode("ZALDETOR");
            // Without a root, as when SSM is inactive, only the recomputation runs, and it returns
            // early itself.
            if (zaldetorNode != null)
            {
                ISimNode contourNode = zaldetorNode.Component.FindNode(CASdefines.safetyContour);
                if (contourNode != null)
                    contourNode.IsVisible = (m_component.GetProperty(CASdefines.showCurrentSafetyArea) as IProperty<bool>).Value;
                ISimNode contourSensorNode = zaldetorNode.Component.FindNode(CASdefines.safetyContourSensor);
                if (contourSensorNode != null)
                    contourSensorNode.IsVisible = (m_component.GetProperty(CASdefines.showCurrentSafetyArea) as IProperty<bool>).Value;
            }

            // Refreshes the geometry of the newly shown nodes.
            UpdateSSM();
        }
        /// <summary>
        /// Toggles the collision volume's visibility and recomputes, for the same staleness reason
        /// as the contours.
        /// </summary>
        private void ShowCollisionVolumePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "Value")
                return;

            // update collision volume
            ISimNode zaldetorNode = m_component.FindNode("ZALDETOR");
            if (zaldetorNode != null)
            {
                ISimNode volumeNode = zaldetorNode.Component.FindNode(CASdefines.collisionVolume);
                if (volumeNode != null)
                    volumeNode.IsVisible = (m_component.GetProperty(CASdefines.showCollisionVolume) as IProperty<bool>).Value;
            }

            // UpdateSSM returns false at once when SSM is inactive.
            UpdateSSM();
        }
        /// <summary>
        /// Toggles the current safety volume and recomputes.
        /// </summary>
        private void ShowSafetyVolumePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "Value")
                return;

            // update current safety volume
            ISimNode zaldetorNode = m_component.FindNode("ZALDETOR");
            if (zaldetorNode != null)
            {
                ISimNode volumeNode = zaldetorNode.Component.FindNode(CASdefines.safetyVolume);
                if (volumeNode != null)
                    volumeNode.IsVisible = (m_component.GetProperty(CASdefines.showCurrentSafetyVolume) as IProperty<bool>).Value;
            }

            // Recompute so that a newly shown volume matches the current joints.
            UpdateSSM();
        }
        /// <summary>
        /// Toggles both accumulated contours and switches monitoring volumes to display their
        /// accumulated state when shown.
        /// </summary>
        private void ShowAccumulatedSafetyContourPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "Value")
                return;

            // update accumulated safety areas
            ISimNode zaldetorNode = m_component.FindNode("ZALDETOR");
            if (zaldetorNode != null)
            {
                // One value drives both contours and the volume colors.
                Boolean show = (m_component.GetProperty(CASdefines.showAccumulatedSafetyArea) as IProperty<bool>).Value;

                ISimNode contourNode = zaldetorNode.Component.FindNode(CASdefines.safetyContourAccumulated);
                if (contourNode != null)
                    contourNode.IsVisible = show;
                ISimNode contourSensorNode = zaldetorNode.Component.FindNode(CASdefines.safetyContourSensorAccumulated);
                if (contourSensorNode != null)
                    contourSensorNode.IsVisible = show;

                // update monitoring volume colors
                if (show)
                {
                    // Only showing switches the color to the accumulated state; on hiding,
                    // UpdateMonitoringVolumes below restores the current state.
                    foreach (CASmonitoringVolume volume in SSMPlugin.Volumes())
                    {
                        volume.State = volume.StateAccumulated;
                    }
                }
            }

            // Recomputation also recolors the volumes through UpdateMonitoringVolumes.
            UpdateSSM();
        }
        /// <summary>
        /// Handles both the auto flag and the payload value. The auto flag changes payload
        /// editability and, when on, recalculates the payload. A payload value change only requests
        /// a scene update.
        /// </summary>
        private void PayloadPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "Value")
                return;

            // The sender is the property that changed; its name tells the two cases apart.
            IProperty property = sender as IProperty;
            // In auto mode the payload is derived, so manual editing is disabled.
            if (property.Name == CASdefines.payloadAuto)
            {
                IComponentProperty propertyPayload = m_component.GetProperty(CASdefines.payload) as IComponentProperty;
                if (propertyPayload != null)
                {
                    // Same rule as in CreateProperties: SSM active and auto off.
                    propertyPayload.IsEditableWhenConnected = SSMActive && !(property as IProperty<bool>).Value;
                    propertyPayload.IsEditableWhenDisconnected = SSMActive && !(property as IProperty<bool>).Value;
                    if ((property as IProperty<bool>).Value)
                    {
                        // Writing the value raises this handler again with the payload property as
                        // sender, which takes the else branch and requests an update.
                        propertyPayload.Value = CalculatePayload();
                    }
                    // License gate, as elsewhere.
                    if (!SSM.LicenseValid())
                    {
                        propertyPayload.IsEditableWhenConnected = false;
                        propertyPayload.IsEditableWhenDisconnected = false;
                        propertyPayload.IsEditableDuringSimulation = false;
                        return;
                    }
                }
            }
            else
            {
                // The scene update runs through the plugin's flag, not by calling UpdateSSM
                // directly.
                SSMPlugin.SSMNeedsUpdate = true;
            }
        }

        //---------------
        // sensor handling
        //---------------
        private Boolean m_sensorChanging = false;
        /// <summary>
        /// m_sensorChanging, set just above, guards against reentry: choosing a sensor writes C,
        /// Z_S and T_R, and marking &lt;custom&gt; writes the name, and each write raises this
        /// handler again. A name change loads that sensor's values. A parameter change compares all
        /// three values with the chosen sensor within 1e-9 and relabels the selection as
        /// &lt;custom&gt; on any difference.
        /// </summary>
        private void OnSensorPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Nested events raised while the guard is set return here, before setting the update
            // flag; the outer call sets it.
            if (e.PropertyName != "Value" || m_sensorChanging)
                return;

            // Reset in finally, so an exception cannot leave the guard stuck on.
            m_sensorChanging = true;
            try
            {
                // The name property is told apart from the three parameter properties by its name.
                if ((sender as IProperty).Name == CASdefines.sensorName)
                {
                    // copy the values of the chosen sensor
                    UpdateSensor();
                }
                else
                {
                    // show <custom> when the values no longer match the chosen sensor
                    SensorParams chosen = ZALDETOR.SensorParams.Default();
                    // Example: a sensor "A" with C 0.2 and an edit of the C property to 250 gives
                    // a current C of 0.25, which differs, so the name becomes <custom>.
                    CASsensor sensor = SSMPlugin.Sensors().FirstOrDefault(s => s.Name == SensorName);
                    if (sensor != null)
                        chosen = sensor.SensorParams;
                    // Read after the edit, so this already includes the new value.
                    SensorParams current = SensorParams;
                    // An unknown name, such as <custom> itself, is never relabeled; <default> is
                    // compared against the default parameters.
                    if ((sensor != null || SensorName == "<default>") &&
                        (Math.Abs(chosen.C - current.C) > 1e-9 || Math.Abs(chosen.Z_S - current.Z_S) > 1e-9 || Math.Abs(chosen.T_R - current.T_R) > 1e-9))
                    {
                        (m_component.GetProperty(CASdefines.sensorName) as IProperty<string>).Value = "<custom>";
                    }
                }
            }
            finally
            {
                // Cleared before the update flag below is set.
                m_sensorChanging = false;
            }

            // Reached once per outer change, whether or not the name was relabeled.
            SSMPlugin.SSMNeedsUpdate = true;
        }
        /// <summary>
        /// Rebuilds the allowed sensor names as &lt;default&gt;, then each plugin sensor in order,
        /// then &lt;custom&gt;; duplicates are not filtered. With updateValue set, the current
        /// selection is reapplied so that its parameters follow a changed sensor definition.
        /// </summary>
        public void UpdateAllowedSensorNames(Boolean updateValue)
        {
            IProperty<string> propertySensorName = m_component.GetProperty(CASdefines.sensorName) as IProperty<string>;
            List<string> sensorNames = new List<string>();
            // <default> always comes first, and UpdateSensor maps it to SensorParams.Default().
            sensorNames.Add("<default>");
            foreach (CASsensor sensor in SSMPlugin.Sensors())
            {
                sensorNames.Add(sensor.Name);
            }
            // <custom> always comes last, for values that match no sensor.
            sensorNames.Add("<custom>");

            // Cleared and refilled, so removed sensors disappear from the list.
            propertySensorName.AllowedValues.Clear();
            foreach (string name in sensorNames)
            {
                propertySensorName.AllowedValues.Add(new PropertyAllowedValue<string>()
                {
                    Value = name
                });
            }

            // Passing the current value re-resolves it against the refreshed list; a name that has
            // disappeared becomes <custom>.
            if (updateValue)
                UpdateSensor(propertySensorName.Value);
        }
        /// <summary>
        /// Resolves a sensor name to parameters: &lt;default&gt; loads the defaults, a matching
        /// plugin sensor loads its values, anything else leaves the values unchanged and sets the
        /// name to &lt;custom&gt;. Without an argument, the current selection is used.
        /// </summary>
        public void UpdateSensor(string sensor = null)
        {
            IProperty<string> propertySensorName = m_component.GetProperty(CASdefines.sensorName) as IProperty<string>;
            // A null argument means the current selection is re-resolved.
            if (sensor == null)
                sensor = propertySensorName.Value;

            // <default> is handled before the plugin list, so a plugin sensor with that name would
            // never be used.
            if (sensor == "<default>")
            {
                SensorParams = ZALDETOR.SensorParams.Default();
                propertySensorName.Value = sensor;
                return;
            }

            // The first sensor with a matching name wins.
            foreach (CASsensor sensorObject in SSMPlugin.Sensors())
            {
                if (sensorObject.Name == sensor)
                {
                    SensorParams = sensorObject.SensorParams;
                    propertySensorName.Value = sensor;
                    return;
                }
            }
            // Parameters are not touched here, so the stored values stay as they are.
            propertySensorName.Value = "<custom>";
        }

        /// <summary>
        /// The sender is the robot component; its new world transform goes to SSM, and the
        /// accumulated areas are cleared because they were gathered at the old pose.
        /// </summary>
        public void PoseChanged(object sender, EventArgs e)
        {
            // Subscribed only on the component in InitializeSSM, so the sender is expected to be
            // that node.
            Matrix matrix = (sender as ISimNode).TransformationInWorld;
            SSM.SetRobotPose(RobotName, matrix);

            // clear accumulated safety area
            ClearAccumulatedSafetyAreas();

            // Recomputes contours and volumes at the new pose.
            UpdateSSM();
        }
        /// <summary>
        /// Runs when the "ZALDETOR" root moves. Contours are projected relative to the root, so the
        /// accumulated ones are cleared, the volumes' counter-transforms are renewed and
        /// monitoring-volume projections are refreshed.
        /// </summary>
        public void ProjectionPlaneChanged(object sender, EventArgs e)
        {
            // clear accumulated safety area
            ClearAccumulatedSafetyAreas();

            // update safety area projection
            ISimNode zaldetorNode = m_component.FindNode("ZALDETOR");
            // Without a root only the clearing and recomputation happen.
            if (zaldetorNode != null)
            {
                // Reapplies the inverse root transform, so the volume stays in the component's
                // frame after the root has moved.
                ISimNode zaldetorProjVolume = zaldetorNode.Component.FindNode(CASdefines.safetyVolume);
                if (zaldetorProjVolume != null)
                    zaldetorProjVolume.TransformationInReference = zaldetorNode.TransformationInReference.Inverse();
                ISimNode zaldetorProjCVolume = zaldetorNode.Component.FindNode(CASdefines.collisionVolume);
                if (zaldetorProjCVolume != null)
                    zaldetorProjCVolume.TransformationInReference = zaldetorNode.TransformationInReference.Inverse();

                // Every monitoring volume in the plugin recomputes its projections, not only those
                // tied to this robot.
                foreach (CASmonitoringVolume volume in SSMPlugin.Volumes())
                {
                    volume.UpdateProjections();
                }
            }

            // Recomputes for the new plane.
            UpdateSSM();
        }

        /// <summary>
        /// Clears both accumulated contours, then asks the plugin to update the whole scene, since
        /// monitoring states were reset for every volume.
        /// </summary>
        public void ClearAccumulatedSafetyAreaButtonOnClick(object sender, ButtonPropertyClickedEventArgs e)
        {
            ClearAccumulatedSafetyAreas();

            // update whole scene to show results of safety update
            SSMPlugin.SSMNeedsUpdate = true;
        }
        /// <summary>
        /// Empties both accumulated contours by passing null, resets current and accumulated state
        /// of every plugin monitoring volume to undefined, then recomputes so that current states
        /// are filled in again.
        /// </summary>
        public void ClearAccumulatedSafetyAreas()
        {
            ISimNode zaldetorNode = m_component.FindNode("ZALDETOR");
            if (zaldetorNode != null)
            {
                // A null point list clears the contour geometry.
                ISimNode zaldetorContour = zaldetorNode.Component.FindNode(CASdefines.safetyContourAccumulated);
                if (zaldetorContour != null)
                    Contour.Update(zaldetorContour, null);
                ISimNode zaldetorSensorContour = zaldetorNode.Component.FindNode(CASdefines.safetyContourSensorAccumulated);
                if (zaldetorSensorContour != null)
                    Contour.Update(zaldetorSensorContour, null);
            }

            // This affects all volumes, including ones other robots also check.
            foreach (CASmonitoringVolume volume in SSMPlugin.Volumes())
            {
                volume.State = MonitoringState.STATE_UNDEFINED;
                volume.StateAccumulated = MonitoringState.STATE_UNDEFINED;
            }

            // After the reset, UpdateMonitoringVolumes outside simulation fills undefined
            // accumulated states with the current result.
            UpdateSSM();
        }

        //---------------
        // SSM calls
        //---------------
        private Vector3[] getSafetyContour(SensorParams sensorParams, Vector3[] contourAcc = null)
        {
            // Identity is used when the root is missing, so the contour is then computed in world
            // coordinates.
            Matrix zaldetorRootMatrix = Matrix.Identity;
            ISimNode zaldetorRoot = m_component.FindNode("ZALDETOR");
            // The root's world transform sets the projection plane for the contour.
            if (zaldetorRoot != null)
                zaldetorRootMatrix = zaldetorRoot.TransformationInWorld;

            // get contour 
            return SSM.GetSafetyContour(RobotName, ref sensorParams, zaldetorRootMatrix, contourAcc);
        }
        /// <summary>
        /// Asks SSM for the safety volume vertices with the given sensor parameters.
        /// </summary>
        private Vector3[] getSafetyVolume(SensorParams sensorParams)
        {
            return SSM.GetSafetyVolume(RobotName, ref sensorParams);
        }
        /// <summary>
        /// Collision volume vertices need no sensor parameters.
        /// </summary>
        private Vector3[] getCollisionVolume()
        {
            return SSM.GetCollisionVolume(RobotName);
        }

        /// <summary>
        /// Converts joint positions and velocities from degrees to radians and asks SSM to compute
        /// the safety volume. Example: 90 becomes about 1.5708. An empty list returns false without
        /// calling SSM, and callers then skip redrawing.
        /// </summary>
        public Boolean calculateSafetyVolume(List<JointState> joints, SensorParams sensorParams, RobotParams robotParams)
        {
            // An empty joint list means there is nothing to compute.
            if (joints.Count() <= 0)
                return false;

            // convert from deg to rad
            List<JointState> aJointStates = new List<JointState>();
            // A new list is built, so the stored degree values in m_lastJointStates stay
            // unchanged.
            for (int i = 0; i < joints.Count; i++)
            {
                aJointStates.Add(new JointState(joints[i].name, joints[i].position * Math.PI / 180.0, joints[i].velocity * Math.PI / 180.0));
            }

            // Its result decides whether UpdateSSM redraws areas and monitoring volumes.
            return SSM.CalcSafetyVolume(RobotName, ref aJointStates, ref robotParams, ref sensorParams);
        }
        
        /// <summary>
        /// Samples joint positions and derives velocities as the change in position divided by the
        /// change in time. A sample is accepted when time advanced or the timestamp is 0, which is
        /// the value used outside simulation. Example: last sample 29 at 0.4 and now 30 at 0.5 give
        /// dt 0.1 and velocity 10. A timestamp of 0 gives dt not above zero, so velocities are 0.
        /// </summary>
        public Boolean UpdateJointStates(double timestamp)
        {
            // Without a robot or controller there are no joints to read.
            if (m_component == null || m_component.GetRobot() == null || m_component.GetRobot().RobotController == null)
                return false;

            // Samples are only taken while SSM is active.
            if (!SSMActive)
                return false;

            // get current values for joints
            IList<IJoint> joints = m_component.GetRobot().RobotController.Joints;
            // A null joint list leaves the previous snapshot in place but still returns true.
            if (joints != null)
            {
                // calculate time delta
                double dt = timestamp - m_lastTimestamp;

                // A repeated or earlier non-zero timestamp is skipped, so the previous snapshot
                // and its velocities stay in use.
                if (dt > 0.0 || timestamp == 0.0)
                {
                    // array for speeds
                    List<JointState> jointStates = new List<JointState>();

                    // read joint positions and calculate velocities
                    for (int i = 0; i < joints.Count; i++)
                    {
                        // create state object
                        JointState jointState = new JointState(joints[i].Name, joints[i].Value, 0.0);

                        // calculate joint speeds
                        if (dt > 0.0 && m_lastJointStates != null && m_lastJointStates.Count > i)
                        {
                            // do numeric derivation
                            jointState.velocity = (jointState.position - m_lastJointStates[i].position) / dt;
                        }

                        // add state to list
                        jointStates.Add(jointState);
                    }

                    // The new snapshot replaces the old one, including velocities; velocities need
                    // the previous list to have a joint at the same index, otherwise they are 0.
                    m_lastTimestamp = timestamp;
                    m_lastJointStates = jointStates;
                }
            }

            return true;
        }

        /// <summary>
        /// Main recomputation. It needs SSM active and a joint snapshot. It syncs tools with SSM,
        /// updates the auto payload, sets the payload percentage, computes the safety volume and,
        /// on success, redraws areas and monitoring volumes. Returns true once past the guards,
        /// even when nothing was computed.
        /// </summary>
        public Boolean UpdateSSM()
        {
            // Same guard as UpdateJointStates.
            if (m_component == null || m_component.GetRobot() == null || m_component.GetRobot().RobotController == null)
                return false;
            
            // With SSM off no SSM calls are made and the visuals stay as they are.
            if (!SSMActive)
                return false;

            // update joint positions only when a new state is available
            if (m_lastJointStates != null)
            {
                // update tools
                double payload = UpdateTools();

                // update payload property when automatic calculation is enabled (real payload + all tools currently attached)
                IProperty<double> propertyPayload = m_component.GetProperty(CASdefines.payload) as IProperty<double>;
                // These two properties are assumed to exist; CreateProperties creates them.
                IProperty<bool> propertyPayloadAuto = m_component.GetProperty(CASdefines.payloadAuto) as IProperty<bool>;
                // The tool sum replaces the value only in auto mode; a manual value is left alone.
                if (propertyPayloadAuto.Value)
                    propertyPayload.Value = payload;

                // update reduced speed control zone
                if (propertyPayloadAuto.Value)
                {
                    // In auto mode pay is set to -1, and the payload value is not used for it.
                    m_robotParams.pay = -1;
                }
                else
                {
                    // Payload percentage, rounded up: 1210 g with MaxPayload 5 kg gives 100 × 1210
                    // / 5000 = 24.2, so 25. Without a known maximum it is set to 100.
                    if (MaxPayload > 0.0)
                        m_robotParams.pay = (int)Math.Ceiling(100 * (propertyPayload.Value) / (MaxPayload * 1000.0));
                    else
                        m_robotParams.pay = 100;
                }

                // calculate safety area
                SensorParams sensorParams = SensorParams;
                // Areas and monitoring volumes are redrawn only after a successful computation, so
                // a failure leaves the previous visuals.
                if (calculateSafetyVolume(m_lastJointStates, sensorParams, m_robotParams))
                {
                    UpdateSafetyAreas(sensorParams);
                    UpdateMonitoringVolumes(sensorParams);
                }
            }

            return true;
        }

        /// <summary>
        /// Refreshes each visible visual from SSM: the current contour with default sensor
        /// parameters, the sensor contour and safety volume with the given ones, and the collision
        /// volume. Hidden nodes are skipped, which is why the visibility handlers recompute. During
        /// simulation the accumulated contours are grown; otherwise only the area value is
        /// refreshed.
        /// </summary>
        public void UpdateSafetyAreas(SensorParams sensorParams)
        {
            // Also called directly, so it checks the flag itself.
            if (!SSMActive)
                return;

            // update safety volume and contour
            ISimNode zaldetorRoot = m_component.FindNode("ZALDETOR");
            // Without a root no geometry is updated, and the area value is not touched either.
            if (zaldetorRoot != null)
            {
                // update contour for sensor = 0
                ISimNode zaldetorContour = zaldetorRoot.Component.FindNode(CASdefines.safetyContour);

                // The display property is checked, so a hidden contour is not recomputed and keeps
                // its old shape.
                if (zaldetorContour != null && (m_component.GetProperty(CASdefines.showCurrentSafetyArea) as IProperty<bool>).Value)
                {
                    // Default sensor parameters give the contour without sensor values.
                    Vector3[] contour = getSafetyContour(ZALDETOR.SensorParams.Default());
                    Contour.Update(zaldetorContour, contour);
                }

                // update contour for specified sensor
                ISimNode zaldetorSensorContour = zaldetorRoot.Component.FindNode(CASdefines.safetyContourSensor);

                // Shares the show-current-area property with the contour above.
                if (zaldetorSensorContour != null && (m_component.GetProperty(CASdefines.showCurrentSafetyArea) as IProperty<bool>).Value)
                {
                    Vector3[] contour = getSafetyContour(sensorParams);
                    Contour.Update(zaldetorSensorContour, contour);
                }

                // update safety volume
                ISimNode zaldetorSafetyVolume = zaldetorRoot.Component.FindNode(CASdefines.safetyVolume);
                // Volume vertices come from the same SSM state that calculateSafetyVolume just
                // computed.
                if (zaldetorSafetyVolume != null && (m_component.GetProperty(CASdefines.showCurrentSafetyVolume) as IProperty<bool>).Value)
                {
                    Vector3[] vertices = getSafetyVolume(sensorParams);
                    Volume.Update(zaldetorSafetyVolume, vertices);
                }

                // update collision volume
                ISimNode zaldetorCollisionVolume = zaldetorRoot.Component.FindNode(CASdefines.collisionVolume);
                // The collision volume likewise updates only while shown.
                if (zaldetorCollisionVolume != null && (m_component.GetProperty(CASdefines.showCollisionVolume) as IProperty<bool>).Value)
                {
                    Vector3[] vertices = getCollisionVolume();
                    Volume.Update(zaldetorCollisionVolume, vertices);
                }

                // add current contour to accumulated safety area
                ISimNode zaldetorAccumulatedContour = zaldetorRoot.Component.FindNode(CASdefines.safetyContourAccumulated);
                // Accumulation runs only during simulation; it does not depend on the visibility
                // property.
                if (zaldetorAccumulatedContour != null && SimulationIsRunning)
                {
                    // get old points
                    Vector3[] contourAcc = Contour.GetContour(zaldetorAccumulatedContour);

                    // get safety contour
                    Vector3[] contour = getSafetyContour(ZALDETOR.SensorParams.Default(), contourAcc);

                    // update node
                    Contour.Update(zaldetorAccumulatedContour, contour);
                }

                // update accumulated contour for specified sensor
                ISimNode zaldetorSensorAccContour = zaldetorRoot.Component.FindNode(CASdefines.safetyContourSensorAccumulated);
                // Growing the accumulated sensor contour also yields the area value.
                if (zaldetorSensorAccContour != null && SimulationIsRunning)
                {
                    // get old points
                    Vector3[] contourSensor = Contour.GetContour(zaldetorSensorAccContour);

                    // get safety contour
                    Vector3[] contour = getSafetyContour(sensorParams, contourSensor);

                    // update node
                    Contour.Update(zaldetorSensorAccContour, contour);

                    // calculate size of safety area
                    double area = Contour.CalculateArea(contour);

                    // update area property
                    IProperty<double> propertyArea = m_component.GetProperty(CASdefines.area) as IProperty<double>;
                    // The area property is not created in this class, so it is written only when
                    // something else has added it.
                    if (propertyArea != null)
                        propertyArea.Value = area * propertyArea.Unit.Magnitude;
                    // A message is logged on every accumulation step during simulation.
                    SSMPlugin.AppendMessage("Size of accumulated area: " + area.ToString() + "m²");
                }
                else if (zaldetorSensorAccContour != null)
                {
                    // update area property
                    double area = Contour.CalculateArea(Contour.GetContour(zaldetorSensorAccContour));
                    IProperty<double> propertyArea = m_component.GetProperty(CASdefines.area) as IProperty<double>;
                    if (propertyArea != null)
                        propertyArea.Value = area * propertyArea.Unit.Magnitude;
                }
                else
                {
                    // update area property
                    IProperty<double> propertyArea = m_component.GetProperty(CASdefines.area) as IProperty<double>;
                    // With no accumulated sensor contour node, the area is reported as 0.
                    if (propertyArea != null)
                        propertyArea.Value = 0.0;
                }
            }
        }
        /// <summary>
        /// Asks SSM for each plugin monitoring volume's current state and updates its displayed and
        /// accumulated state. During simulation the accumulated state latches: once STATE_VIOLATED
        /// it stays, otherwise it follows the current one, and the display shows accumulated or
        /// current by the show-accumulated property. Outside simulation accumulated is only filled
        /// while undefined, and the display takes the current state unless accumulated display is
        /// on and a state is already shown.
        /// </summary>
        public void UpdateMonitoringVolumes(SensorParams sensorParams)
        {
            foreach (CASmonitoringVolume volume in SSMPlugin.Volumes())
            {
                // calculate monitoring state
                Vector3[] points = volume.GetPointsInWorld();
                // The volume's world points and mode go to SSM with this robot's sensor
                // parameters.
                MonitoringState state = SSM.CheckMonitoringVolume(RobotName, ref sensorParams, points, volume.Mode);

                // update visualization state
                if (SimulationIsRunning)
                {
                    // accumulate state
                    if (volume.StateAccumulated != MonitoringState.STATE_VIOLATED)
                        volume.StateAccumulated = state;

                    // update monitoring volume colors
                    if ((m_component.GetProperty(CASdefines.showAccumulatedSafetyArea) as IProperty<bool>).Value)
                        volume.State = volume.StateAccumulated;
                    else
                        volume.State = state;
                }
                else
                {
                    // update accumulated state if not yet defined
                    if (volume.StateAccumulated == MonitoringState.STATE_UNDEFINED)
                        volume.StateAccumulated = state;

                    // update monitoring volume colors
                    if (!(m_component.GetProperty(CASdefines.showAccumulatedSafetyArea) as IProperty<bool>).Value || volume.State == MonitoringState.STATE_UNDEFINED)
                        volume.State = state;
                }
            }
        }

        //---------------------
        // Handle Value Changed
        //---------------------
        public void OnDofValueChanged(object sender, EventArgs e)
        {
            // Outside simulation every joint change takes a zero-time sample and recomputes at
            // once; during simulation this handler does nothing.
            if (!SimulationIsRunning)
            {
                UpdateJointStates(0.0);
                UpdateSSM();
            }
        }

        //--------------------
        // Handle Attached Tool
        //--------------------
        protected void RemoveTools()
        {
            // SSM drops all tools of the robot; UpdateTools then reattaches the current ones.
            SSM.DetachTool(RobotName);
        }
        /// <summary>
        /// Mass arrives in g, the unit of the mass properties, and is converted for SSM.
        /// </summary>
        protected void AddTool(Vector3[] geometry, double mass)
        {
            // Example: 1500 g becomes 1.5 kg.
            SSM.AttachTool(RobotName, geometry, mass / 1000.0); // SSM uses kg instead of g
        }
        /// <summary>
        /// Rebuilds the robot's tool list in SSM: detaches everything, then attaches each child of
        /// the tool node as its transformed bounding-box corners with its mass. Returns the summed
        /// mass in g, or 0 when SSM is inactive or no tool node exists.
        /// </summary>
        protected double UpdateTools()
        {
            // sum up payload
            double payload = 0.0;

            // check whether SSM is active
            if (SSMActive)
            {
                // get current payload behavior
                IProperty<bool> propertyPayloadAuto = m_component.GetProperty(CASdefines.payloadAuto) as IProperty<bool>;

                // find attached tool
                IOneToOneInterface tool = m_component.FindBehavior("Tool") as IOneToOneInterface;
                // With no tool node, the detach step is skipped as well.
                if (tool != null && tool.Node != null)
                {
                    // remove old tools
                    RemoveTools();

                    // process all attached nodes
                    foreach (ISimNode child in tool.Node.Children)
                    {
                        // get points
                        Matrix childMatrix = child.Component.TransformationInReference;
                        // The child's reference transform places its bounding box before the
                        // corners are taken.
                        Vector3[] points = child.Component.BoundBox.Transform(childMatrix).GetCornerPoints();

                        // get value of mass property
                        double mass = GetMass(child.Component, (propertyPayloadAuto != null) ? propertyPayloadAuto.Value : false);

                        // sum up payload
                        payload += mass;

                        // add tool
                        AddTool(points, mass);
                    }
                }
            }

            // UpdateSSM writes this into the payload property in auto mode.
            return payload;
        }
        /// <summary>
        /// Hooks a newly attached child so its later removal is noticed, and requests a scene
        /// update so UpdateTools attaches it in SSM.
        /// </summary>
        public void PayloadAdded(object sender, ChildAddedEventArgs e)
        {
            // The child arrives in the event arguments, not as the sender.
            ISimNode node = e.Node;
            // With SSM inactive the child is not hooked; InitializeSSM hooks existing children
            // when SSM is switched on.
            if (node != null && SSMActive)
            {
                SSMPlugin.AppendMessage("Payload added: " + node.Name);

                // add handler for changes
                node.ParentChanged += PayloadRemoved;

                // setup scene update
                SSMPlugin.SSMNeedsUpdate = true;
            }
        }
        /// <summary>
        /// Unhooks a child whose parent changed and requests a scene update; the SSM detach happens
        /// in UpdateTools, which rebuilds the whole list.
        /// </summary>
        public void PayloadRemoved(object sender, EventArgs e)
        {
            // Any exception from the handler is swallowed so event dispatch goes on.
            try
            {
                // The sender is the child whose parent changed.
                ISimNode node = sender as ISimNode;
                if (node != null && SSMActive)
                {
                    SSMPlugin.AppendMessage("Payload removed: " + node.Name);

                    // remove handler
                    node.ParentChanged -= PayloadRemoved;

                    // update scene
                    SSMPlugin.SSMNeedsUpdate = true;

                    // remove tool: done in update!
                }
            }
            catch (Exception)
            {
                // do nothing
            }
        }
        /// <summary>
        /// Returns a component's mass in g, trying CASdefines.mass, then "mass", then "Mass"; only
        /// double-typed properties count. If none exists, 0 is returned and a warning logged; with
        /// create set, a mass property with value 0 is also added for the user to fill in.
        /// </summary>
        protected static double GetMass(ISimComponent node, bool create)
        {
            // try to read value of mass property
            IProperty<double> propertyMass = node.GetProperty(CASdefines.mass) as IProperty<double>;
            // The fallbacks accept other spellings of a mass property.
            if (propertyMass == null)
                propertyMass = node.GetProperty("mass") as IProperty<double>;
            if (propertyMass == null)
                propertyMass = node.GetProperty("Mass") as IProperty<double>;
            // The first property found wins, even if its value is 0.
            if (propertyMass != null)
                return propertyMass.Value;

            // mass property not found, create a new one
            if (create)
            {
                // Creation leaves the value at 0, so this tool contributes no mass until it is
                // edited.
                SSMPlugin.AppendMessage("WARNING: creating new mass property for '" + node.Name + "'");
                AddMass(node, 0.0);
            }
            else
            {
                SSMPlugin.AppendMessage("WARNING: no mass property found for '" + node.Name + "'");
            }

            // Missing mass always counts as 0.
            return 0.0;
        }
        /// <summary>
        /// Adds a persistent, editable mass property in the Mass quantity with unit magnitude 1000,
        /// from 0 to 1000000. Nothing is done if a double-typed property already exists; a failure
        /// to create it is logged.
        /// </summary>
        protected static void AddMass(ISimComponent node, double value)
        {
            // check whether mass property has been created
            if (!(node.GetProperty(CASdefines.mass) is IProperty<double>))
            {
                // create a new property for the mass
                try
                {
                    // The setup sequence is kept inside the try, so any failure here is logged,
                    // not thrown.
                    IProperty<double> propertyMass = node.CreateProperty(typeof(double), PropertyConstraintType.None, CASdefines.mass) as IProperty<double>;
                    propertyMass.SetQuantity("Mass");
                    propertyMass.AllowedMinimum = 0.0;
                    propertyMass.AllowedMaximum = 1000000.0;
                    // Same unit magnitude as the robot's payload property, so values in g line up.
                    propertyMass.SetUnitMagnitude(1000.0);
                    propertyMass.IsPersistent = true;
                    propertyMass.Value = value;
                    propertyMass.IsEditableWhenConnected = true;
                    propertyMass.IsEditableWhenDisconnected = true;
                }
                catch(Exception ex)
                {
                    // The component keeps no mass property after a failure, and GetMass keeps
                    // returning 0.
                    SSMPlugin.AppendMessage("WARNING: cannot create mass property for '" + node.Name + "' (" + ex.Message + ")");
                }
            }
        }
        /// <summary>
        /// Sums the masses in g of all children of the tool node without contacting SSM. Missing
        /// properties may be created in auto mode, and non-positive masses are logged. Example:
        /// tools of 800 and 0 give 800 and one warning.
        /// </summary>
        public double CalculatePayload()
        {
            double payload = 0.0;

            // calculate total payload from all attached tools
            // find attached tool
            IOneToOneInterface tool = m_component.FindBehavior("Tool") as IOneToOneInterface;
            // No tool node means a payload of 0.
            if (tool != null && tool.Node != null)
            {
                // get current payload behavior
                IProperty<bool> propertyPayloadAuto = m_component.GetProperty(CASdefines.payloadAuto) as IProperty<bool>;

                // process all attached nodes
                foreach (ISimNode child in tool.Node.Children)
                {
                    // get value of mass property
                    double mass = GetMass(child.Component, (propertyPayloadAuto != null) ? propertyPayloadAuto.Value : false);
                    // Zero or negative masses are still added, only with a warning.
                    if (mass <= 0.0)
                        SSMPlugin.AppendMessage("WARNING: invalid mass for '" + child.Name + "'");

                    // sum up payload
                    payload += mass;
                }
            }

            // Used for the payload property when auto mode is turned on.
            return payload;
        }

        /// <summary>
        /// Opens the robot dialog with the current URDF and braking text; on confirmation it stores
        /// both, recomputes the cached maximum payload and reach from the new URDF with the old
        /// values as second arguments, and, if active, updates the robot in SSM.
        /// </summary>
        private void EditURDF(object sender, ButtonPropertyClickedEventArgs e)
        {
            var robotWindow = new Dialogs.RobotWindow(this);
            robotWindow.Title = RobotName;
            robotWindow.URDF = m_urdf.Value;
            robotWindow.BC = m_bc.Value;
            // ShowDialog returns a nullable bool, so only an explicit true counts as confirmation.
            if (robotWindow.ShowDialog() == true)
            {
                m_urdf.Value = robotWindow.URDF;
                m_bc.Value = robotWindow.BC;

                // update max payload from urdf
                m_maxPayload = URDF.MaxPayload(m_urdf.Value, m_maxPayload);

                // update max extension from urdf
                m_maxExtension = URDF.MaxExtension(m_urdf.Value, m_maxExtension);

                // While inactive only the properties change; InitializeSSM reads them later.
                if (SSMActive)
                {
                    SSM.UpdateRobot(RobotName, RobotType, m_urdf.Value);
                    SSM.SetBrakingCharacteristics(RobotName, m_bc.Value);
                    SSMPlugin.SSMNeedsUpdate = true;
                }
            }
        }
        /// <summary>
        /// Reads a URDF file from the "urdf" folder under CAShelper.Path, named after the given
        /// name.
        /// </summary>
        protected string LoadURDF(string name)
        {
            // Creating the folder first is harmless when it exists; a missing file still makes
            // ReadAllText throw.
            System.IO.Directory.CreateDirectory(CAShelper.Path + "\\urdf\\");
            string filename = CAShelper.Path + "\\urdf\\" + name + ".urdf";

            // read from file
            string urdf = File.ReadAllText(filename);
            SSMPlugin.AppendMessage("imported URDF " + filename);

            return urdf;
        }
        /// <summary>
        /// Writes a URDF file to the same location LoadURDF reads from, overwriting any existing
        /// file.
        /// </summary>
        protected void SaveURDF(string name, string urdf)
        {
            System.IO.Directory.CreateDirectory(CAShelper.Path + "\\urdf\\");
            string filename = CAShelper.Path + "\\urdf\\" + name + ".urdf";

            // write to file
            File.WriteAllText(filename, urdf);
            SSMPlugin.AppendMessage("exported URDF " + filename);
        }

        //---------------
        // XML
        //---------------
        public string ToXml(string indentation = "")
        {
            // Builds a <robot> XML fragment by string concatenation. Numbers use the invariant
            // culture, so decimals always use a point; lengths go from mm to m and angles from
            // degrees to radians. The robot name and joint names are escaped; the URDF and braking
            // text are inserted verbatim between their tags.
            string xml = "";

            // robot tag
            xml += indentation + "<robot>\n";

            // ssm config
            xml += indentation + "  <type>" + RobotType + "</type>\n";
            // SecurityElement.Escape turns characters such as < and & into entities.
            xml += indentation + "  <name>" + SecurityElement.Escape(RobotName) + "</name>\n";
            // MaxPayload is written unscaled, in kg.
            xml += indentation + "  <maxPayload>" + MaxPayload.ToString(CultureInfo.InvariantCulture) + "</maxPayload>\n";
            // Example: 1300 mm becomes 1.3.
            xml += indentation + "  <maxExtension>" + (MaxExtension / 1000.0).ToString(CultureInfo.InvariantCulture) + "</maxExtension>\n"; // mm to m
            // SensorParams.ToXml writes its own section at the deeper indentation.
            xml += SensorParams.ToXml(indentation + "  ");
            xml += indentation + "  <urdf>\n";
            // Inserted without escaping, so it is assumed to be valid XML.
            xml += m_urdf.Value;
            xml += indentation + "  </urdf>\n";
            xml += indentation + "  <bc>\n";
            xml += m_bc.Value;
            xml += indentation + "  </bc>\n";

            // robot pose
            Matrix robotPoseMatrix =  m_component.TransformationInWorld;
            // GetWPR returns degrees, per the comment on this line; 180 becomes about 3.1416.
            Vector3 robotPoseRPW = robotPoseMatrix.GetWPR() * Math.PI / 180.0; // deg to rad
            Vector3 robotPosP = robotPoseMatrix.GetP() / 1000.0; // mm to m
            xml += indentation + "  <pose>\n";
            xml += indentation + "    <x>" + robotPosP.X.ToString(CultureInfo.InvariantCulture) + "</x>\n";
            xml += indentation + "    <y>" + robotPosP.Y.ToString(CultureInfo.InvariantCulture) + "</y>\n";
            xml += indentation + "    <z>" + robotPosP.Z.ToString(CultureInfo.InvariantCulture) + "</z>\n";
            xml += indentation + "    <rx>" + robotPoseRPW.X.ToString(CultureInfo.InvariantCulture) + "</rx>\n";
            xml += indentation + "    <ry>" + robotPoseRPW.Y.ToString(CultureInfo.InvariantCulture) + "</ry>\n";
            xml += indentation + "    <rz>" + robotPoseRPW.Z.ToString(CultureInfo.InvariantCulture) + "</rz>\n";
            xml += indentation + "  </pose>\n";

            // projection plane
            ISimNode zaldetorRoot = m_component.FindNode("ZALDETOR");
            // The projection plane is written only while the root exists, that is while SSM
            // visuals exist.
            if (zaldetorRoot != null)
            {
                Matrix zaldetorRootPlaneMatrix = zaldetorRoot.TransformationInWorld;
                Vector3 zaldetorRootPlaneRPW = zaldetorRootPlaneMatrix.GetWPR() * Math.PI / 180.0; // deg to rad
                Vector3 zaldetorRootPlanePosP = zaldetorRootPlaneMatrix.GetP() / 1000.0; // mm to m
                xml += indentation + "  <projectionPlane>\n";
                xml += indentation + "     <x>" + zaldetorRootPlanePosP.X.ToString(CultureInfo.InvariantCulture) + "</x>\n";
                xml += indentation + "     <y>" + zaldetorRootPlanePosP.Y.ToString(CultureInfo.InvariantCulture) + "</y>\n";
                xml += indentation + "     <z>" + zaldetorRootPlanePosP.Z.ToString(CultureInfo.InvariantCulture) + "</z>\n";
                xml += indentation + "     <rx>" + zaldetorRootPlaneRPW.X.ToString(CultureInfo.InvariantCulture) + "</rx>\n";
                xml += indentation + "     <ry>" + zaldetorRootPlaneRPW.Y.ToString(CultureInfo.InvariantCulture) + "</ry>\n";
                xml += indentation + "     <rz>" + zaldetorRootPlaneRPW.Z.ToString(CultureInfo.InvariantCulture) + "</rz>\n";
                xml += indentation + "  </projectionPlane>\n";
            }

            // tool geometry
            IOneToOneInterface tool = m_component.FindBehavior("Tool") as IOneToOneInterface;
            // An empty tool node produces no <tools> element.
            if (tool != null && tool.Node != null && tool.Node.Children.Count() > 0)
            {
                xml += indentation + "  <tools>\n";
                foreach (ISimNode child in tool.Node.Children)
                {
                    Matrix childMatrix = child.Component.TransformationInReference;
                    Vector3[] points = child.Component.BoundBox.Transform(childMatrix).GetCornerPoints();

                    xml += indentation + "    <tool>\n";
                    xml += indentation + "      <geometry>\n";
                    foreach (Vector3 point in points)
                    {
                        // Each corner is written as three space-separated coordinates in m.
                        xml += indentation + "        " + string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", point.X / 1000.0, point.Y / 1000.0, point.Z / 1000.0) + "\n";
                    }
                    xml += indentation + "      </geometry>\n";

                    // optional: mass property
                    double mass = GetMass(child.Component, false);
                    // Mass is written only when positive, converted from g to kg; GetMass is
                    // called without creating properties.
                    if (mass > 0.0)
                    {
                        xml += indentation + "    <mass>" + (mass / 1000.0).ToString(CultureInfo.InvariantCulture) + "</mass>\n";
                    }

                    xml += indentation + "    </tool>\n";
                }
                xml += indentation + "  </tools>\n";
            }

            // joint states
            if (m_lastJointStates != null && m_lastJointStates.Count() > 0)
            {
                xml += indentation + "  <joints>\n";
                foreach (JointState jointState in m_lastJointStates)
                {
                    xml += indentation + "    <joint>\n";
                    xml += indentation + "      <name>" + SecurityElement.Escape(jointState.name) + "</name>\n";
                    // Stored joint positions are in degrees; 45 becomes about 0.7854, and
                    // velocities are converted the same way.
                    xml += indentation + "      <position>" + (jointState.position * Math.PI / 180.0).ToString(CultureInfo.InvariantCulture) + "</position>\n";
                    xml += indentation + "      <velocity>" + (jointState.velocity * Math.PI / 180.0).ToString(CultureInfo.InvariantCulture) + "</velocity>\n";
                    xml += indentation + "    </joint>\n";
                }
                xml += indentation + "  </joints>\n";
            }

            // robot tag end
            xml += indentation + "</robot>\n";

            // The fragment ends with a newline so it can be concatenated with others.
            return xml;
        }
    }

}
