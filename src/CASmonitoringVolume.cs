/*
 * Wraps a simulation component as a monitoring volume: it stores the mode, state and size as
 * properties on the component and draws the volume as a blue-by-default line outline in a "Volume"
 * geometry feature. Property change events drive redraws. A size change rebuilds the box outline,
 * and a mode or state change recolours it. A transformation change rebuilds one flattened,
 * extruded convex-hull projection per robot node. Each projection sits in an extrude feature named
 * after that node's parent and is placed in the node's frame. GetPoints reads the outline's
 * corners back, and the world-space variant feeds ToXml.
 */
using System;
using System.Collections.Generic;
using VisualComponents.Create3D;
using Caliburn.Micro;
using System.ComponentModel;
using System.Linq;

namespace ZALDETOR
{
  /// <summary>
  /// Holds no state of its own besides Component; every getter and setter reads or writes the
  /// component's properties, so several wrappers over one component see the same values.
  /// </summary>
  public class CASmonitoringVolume
  {
    /// <summary>
    /// With a null node a new component is created and given a default size; with an existing node
    /// each property and feature is looked up first and created only if missing, so stored values
    /// survive reloading.
    /// </summary>
    public CASmonitoringVolume(ISimComponent node)
    {
      if (node == null)
        Component = IoC.Get<IApplication>().World.CreateComponent("Monitoring Volume");
      else
      Component = node;

      // Each property follows the same get-or-create pattern, and the editing flags after the
      // block are reapplied on every construction, so loaded components get the same flags as new
      // ones.
      var propertyIsMonitoringVolume = Component.GetProperty(CASdefines.isMonitoringVolume) as IComponentProperty;
      if (propertyIsMonitoringVolume == null)
      {
        propertyIsMonitoringVolume = Component.CreateProperty(typeof(bool), PropertyConstraintType.None, CASdefines.isMonitoringVolume) as IComponentProperty;
        propertyIsMonitoringVolume.Value = true;
      }
      propertyIsMonitoringVolume.IsPersistent = true;
      propertyIsMonitoringVolume.IsVisible = false;
      propertyIsMonitoringVolume.IsEditableDuringSimulation = false;
      propertyIsMonitoringVolume.IsEditableWhenConnected = false;
      propertyIsMonitoringVolume.IsEditableWhenDisconnected = false;

      var propertyMode = Component.GetProperty(CASdefines.monitoringVolumeModeControl) as IProperty<string>;
      if (propertyMode == null)
      {
        propertyMode = Component.CreateProperty(typeof(string), PropertyConstraintType.Options, CASdefines.monitoringVolumeModeControl) as IProperty<string>;
      }
      // The options list is cleared before being refilled, so repeated construction on the same
      // component does not add the two modes again.
      propertyMode.AllowedValues.Clear();
      propertyMode.AllowedValues.Add(new PropertyAllowedValue<string>() { Value = CASdefines.monitoringVolumeModeWorkspace });
      propertyMode.AllowedValues.Add(new PropertyAllowedValue<string>() { Value = CASdefines.monitoringVolumeModeSafetyspace });
      propertyMode.IsEditableDuringSimulation = false;
      propertyMode.IsEditableWhenConnected = true;
      propertyMode.IsEditableWhenDisconnected = true;

      var propertyState = Component.GetProperty(CASdefines.monitoringVolumeState) as IProperty<int>;
      if (propertyState == null)
      {
        // Visibility, persistence and the initial undefined value are set only on creation, so a
        // stored state is kept when an existing component is wrapped.
        propertyState = Component.CreateProperty(typeof(int), PropertyConstraintType.None, CASdefines.monitoringVolumeState) as IProperty<int>;
        propertyState.IsPersistent = true;
        propertyState.IsVisible = false;
        propertyState.Value = (int)MonitoringState.STATE_UNDEFINED;
      }
      propertyState.IsEditableDuringSimulation = false;
      propertyState.IsEditableWhenConnected = false;
      propertyState.IsEditableWhenDisconnected = false;

      // The accumulated state is stored like State but has no change handler, so writing it never
      // triggers recolouring.
      var propertyStateAcc = Component.GetProperty(CASdefines.monitoringVolumeStateAccumulated) as IProperty<int>;
      if (propertyStateAcc == null)
      {
        propertyStateAcc = Component.CreateProperty(typeof(int), PropertyConstraintType.None, CASdefines.monitoringVolumeStateAccumulated) as IProperty<int>;
        propertyStateAcc.IsPersistent = true;
        propertyStateAcc.IsVisible = false;
        propertyStateAcc.Value = (int)MonitoringState.STATE_UNDEFINED;
      }
      propertyStateAcc.IsEditableDuringSimulation = false;
      propertyStateAcc.IsEditableWhenConnected = false;
      propertyStateAcc.IsEditableWhenDisconnected = false;

      var propertyShowProjection = Component.GetProperty(CASdefines.monitoringVolumeShowProjection) as IProperty<bool>;
      if (propertyShowProjection == null)
      {
        propertyShowProjection = Component.CreateProperty(typeof(bool), PropertyConstraintType.None, CASdefines.monitoringVolumeShowProjection) as IProperty<bool>;
        propertyShowProjection.Value = true;
      }
      propertyShowProjection.IsPersistent = true;
      propertyShowProjection.IsEditableDuringSimulation = true;
      propertyShowProjection.IsEditableWhenConnected = true;
      propertyShowProjection.IsEditableWhenDisconnected = true;

      // Size is a Vector3 whose X and Y give the footprint and Z the height of the box drawn by
      // UpdateGeometry(Vector3).
      var propertySize = Component.GetProperty(CASdefines.monitoringVolumeSize) as IComponentProperty;
      if (propertySize == null)
      {
        propertySize = Component.CreateProperty(typeof(Vector3), PropertyConstraintType.None, CASdefines.monitoringVolumeSize) as IComponentProperty;
      }
      propertySize.IsPersistent = true;
      propertySize.IsVisible = true;

      // The outline is always the first geometry set of the feature named "Volume";
      // UpdateGeometry, UpdateMaterial and GetPoints all find it by that name and index.
      var geometryFeature = Component.FindFeature("Volume") as IGeometryFeature;
      if (geometryFeature == null)
      {
        geometryFeature = Component.RootFeature.CreateFeature<IGeometryFeature>();
        geometryFeature.SetName("Volume");
        geometryFeature.GetProperty("Pickable").Value = true;
        var lineSet = geometryFeature.Geometry.CreateGeometrySet(GeometrySetType.Lines) as ILineSet;
        lineSet.Material = IoC.Get<IApplication>().FindMaterial("blue", false);
        lineSet.HasMaterialInheritance = false;
      }
      geometryFeature.MakeUnique();

      // Orders the visible properties as mode, size, then projection toggle.
      propertyMode.Order = 10;
      propertySize.Order = 20;
      propertyShowProjection.Order = 30;

      propertyShowProjection.PropertyChanged -= OnShowProjectionChanged;
      propertyShowProjection.PropertyChanged += OnShowProjectionChanged;
      propertySize.PropertyChanged -= OnSizeChanged;
      propertySize.PropertyChanged += OnSizeChanged;
      propertyMode.PropertyChanged -= OnModeChanged;
      propertyMode.PropertyChanged += OnModeChanged;
      propertyState.PropertyChanged -= OnStateChanged;
      propertyState.PropertyChanged += OnStateChanged;
      Component.TransformationChanged -= OnTransformationChanged;
      Component.TransformationChanged += OnTransformationChanged;
      // Handlers are attached before this assignment, so setting the default size fires
      // OnSizeChanged and draws the initial 1000 by 1000 by 1000 box; wrapped components keep
      // their existing outline.
      if (node == null)
        propertySize.Value = new Vector3(1000, 1000, 1000);
    }

    public ISimComponent Component { get; set; } = null;

    /// <summary>
    /// Returns the raw stored option text, or "Undefined" only when the property is missing; ToXml
    /// writes this string as is.
    /// </summary>
    public string ModeString
    {
      get
      {
        var propertyModeControl = Component.GetProperty(CASdefines.monitoringVolumeModeControl) as IProperty<string>;
        if (propertyModeControl!=null)
          return propertyModeControl.Value;
        return "Undefined";
      }
    }

    /// <summary>
    /// Any value other than the two known option strings, including an empty one, maps to
    /// MODE_UNDEFINED, which UpdateMaterial shows in orange.
    /// </summary>
    public MonitoringMode Mode
    {
      get
      {
        var propertyModeControl = Component.GetProperty(CASdefines.monitoringVolumeModeControl) as IProperty<string>;
        if (propertyModeControl != null)
        {
          if (propertyModeControl.Value == CASdefines.monitoringVolumeModeWorkspace)
            return MonitoringMode.MODE_WORKSPACE;
          else if (propertyModeControl.Value == CASdefines.monitoringVolumeModeSafetyspace)
            return MonitoringMode.MODE_SAFETYSPACE;
        }
        return MonitoringMode.MODE_UNDEFINED;
      }
    }

    /// <summary>
    /// Stored as an int and cast back, so any integer written to the property becomes a
    /// MonitoringState value. Writing through the setter fires OnStateChanged and recolours the
    /// volume.
    /// </summary>
    public MonitoringState State
    {
      get
      {
        var propertyState = Component.GetProperty(CASdefines.monitoringVolumeState) as IProperty<int>;
        if (propertyState != null)
        {
          return (MonitoringState)propertyState.Value;
        }
        return MonitoringState.STATE_UNDEFINED;
      }
      set
      {
        var propertyState = Component.GetProperty(CASdefines.monitoringVolumeState) as IProperty<int>;
        if (propertyState != null)
        {
          propertyState.Value = (int)value;
        }
      }
    }

    public MonitoringState StateAccumulated
    {
      get
      {
        var propertyStateAcc = Component.GetProperty(CASdefines.monitoringVolumeStateAccumulated) as IProperty<int>;
        if (propertyStateAcc != null)
        {
          return (MonitoringState)propertyStateAcc.Value;
        }
        return MonitoringState.STATE_UNDEFINED;
      }
      set
      {
        var propertyStateAcc = Component.GetProperty(CASdefines.monitoringVolumeStateAccumulated) as IProperty<int>;
        if (propertyStateAcc != null)
        {
          propertyStateAcc.Value = (int)value;
        }
      }
    }

    /// <summary>
    /// Redraws the outline as an axis-aligned box centred on the component origin in X and Y,
    /// standing on Z = 0. Returns false when the feature or its line set is missing, and in that
    /// case leaves the projections untouched.
    /// </summary>
    protected bool UpdateGeometry(Vector3 size)
    {
      var geometryFeature = Component.FindFeature("Volume") as IGeometryFeature;
      if ((geometryFeature != null) && (geometryFeature.Geometry.GeometrySets.Count > 0))
      {
        var lineSet = geometryFeature.Geometry.GeometrySets[0] as ILineSet;
        if (lineSet != null)
        {
          lineSet.Clear();

          // Example: size (1000, 2000, 500) gives corners at X ±500, Y ±1000, with the bottom
          // rectangle at Z 0 and the top at Z 500.
          var hsx = size.X/2;
          var hsy = size.Y/2;
          var height = size.Z;
          lineSet.AddPolyline(new Vector3[] {
            new Vector3(-hsx, -hsy, 0),
            new Vector3(-hsx,  hsy, 0),
            new Vector3( hsx,  hsy, 0),
            new Vector3( hsx, -hsy, 0),
            new Vector3(-hsx, -hsy, 0) });
          lineSet.AddPolyline(new Vector3[] {
            new Vector3(-hsx, -hsy, height),
            new Vector3(-hsx,  hsy, height),
            new Vector3( hsx,  hsy, height),
            new Vector3( hsx, -hsy, height),
            new Vector3(-hsx, -hsy, height) });
          // The two closed rectangles plus these four vertical edges form the twelve edges of the
          // box.
          lineSet.AddLine(new Vector3(-hsx, -hsy, 0), new Vector3(-hsx,-hsy, height));
          lineSet.AddLine(new Vector3(-hsx,  hsy, 0), new Vector3(-hsx, hsy, height));
          lineSet.AddLine(new Vector3( hsx,  hsy, 0), new Vector3( hsx, hsy, height));
          lineSet.AddLine(new Vector3( hsx, -hsy, 0), new Vector3( hsx,-hsy, height));

          geometryFeature.Rebuild();
          // The projections are derived from the outline's points, so they must be rebuilt after
          // every outline change.
          UpdateProjections();
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Redraws the outline as closed triangles read from consecutive triples of points, while a
    /// null array leaves the outline empty.
    /// </summary>
    protected bool UpdateGeometry(Vector3[] points)
    {
      var geometryFeature = Component.FindFeature("Volume") as IGeometryFeature;
      if ((geometryFeature != null) && (geometryFeature.Geometry.GeometrySets.Count > 0))
      {
        var lineSet = geometryFeature.Geometry.GeometrySets[0] as ILineSet;
        if (lineSet != null)
        {
          lineSet.Clear();

          if (points != null)
          {
            // Example: six points give two triangles, points 0-1-2 and 3-4-5, each closed by
            // repeating its first point.
            for (int i=0;i<points.Length;i+=3)
            {
              lineSet.AddPolyline(new Vector3[] {
                points[i+0],
                points[i+1],
                points[i+2],
                points[i+0] });
            }
          }

          geometryFeature.Rebuild();
          UpdateProjections();
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Colours the outline and every projection found as the first geometry child of an extrude
    /// feature. The same rule picks both colours, and the projections use the transparent variants.
    /// </summary>
    protected void UpdateMaterial()
    {
      var geometryFeature = Component.FindFeature("Volume") as IGeometryFeature;
      if ((geometryFeature != null) && (geometryFeature.Geometry.GeometrySets.Count > 0))
      {
        var lineSet = geometryFeature.Geometry.GeometrySets[0] as ILineSet;
        if (lineSet != null)
        {
          // Mode is checked first, so an undefined mode shows orange whatever the state. Otherwise
          // only STATE_OK gives blue, and any other state, including STATE_UNDEFINED, gives red.
          if (Mode == MonitoringMode.MODE_UNDEFINED)
            lineSet.Material = IoC.Get<IApplication>().FindMaterial("orange", false);
          else
          if (State == MonitoringState.STATE_OK)
            lineSet.Material = IoC.Get<IApplication>().FindMaterial("blue", false);
          else
            lineSet.Material = IoC.Get<IApplication>().FindMaterial("red", false);
          geometryFeature.Rebuild();
        }
      }

      foreach(var feature in Component.Features)
      {
        if ((feature is IExtrudeFeature)&&((feature as IExtrudeFeature).ChildCount > 0))
        {
          var geosub = feature.Children[0] as IGeometryFeature;
          if ((geosub != null) && (geosub.Geometry.GeometrySets.Count > 0))
          {
            var lineSet = geosub.Geometry.GeometrySets[0] as ILineSet;
            if (lineSet != null)
            {
              if (Mode == MonitoringMode.MODE_UNDEFINED)
                lineSet.Material = IoC.Get<IApplication>().FindMaterial("transp_orange", false);
              else
              if (State == MonitoringState.STATE_OK)
                lineSet.Material = IoC.Get<IApplication>().FindMaterial("transp_blue", false);
              else
                lineSet.Material = IoC.Get<IApplication>().FindMaterial("transp_red", false);
              geosub.Rebuild();
            }
          }
        }
      }
    }

    /// <summary>
    /// Collects the distinct vertices of every line in the outline, in the component's local frame.
    /// The HashSet merges shared corners, so the box outline yields its 8 corners. The order of the
    /// result is not defined by the code, and a missing component or outline yields an empty array.
    /// </summary>
    public Vector3[] GetPoints()
    {
      var pointsSet = new HashSet<Vector3>();
      if (Component == null)
        return pointsSet.ToArray();
      var sharedGeometry = Component.FindFeature("Volume") as IGeometryFeature;
      if ((sharedGeometry == null) || (sharedGeometry.Geometry.GeometrySets.Count <= 0))
        return pointsSet.ToArray();
      var sharedLineSet = sharedGeometry.Geometry.GeometrySets[0] as ILineSet;
      if (sharedLineSet != null)
      {
        foreach (var linepoints in sharedLineSet.Lines)
          pointsSet.UnionWith(linepoints);
      }
      return pointsSet.ToArray();
    }

    /// <summary>
    /// Transforms each local point by the component's world transformation.
    /// </summary>
    public Vector3[] GetPointsInWorld()
    {
      var points = GetPoints();
      var transfGlobal = Component.TransformationInWorld;
      for (int i = 0; i < points.Length; ++i)
        points[i] = Vector3.Multiply(points[i], transfGlobal);
      return points;
    }

    /// <summary>
    /// Expresses the points relative to another component by composing its inverse world
    /// transformation with this component's world transformation.
    /// </summary>
    public Vector3[] GetPointsInReference(ISimComponent reference = null)
    {
      var points = GetPoints();
      var transfGlobal = Component.TransformationInWorld;
      // A null reference uses the identity, so the result then equals GetPointsInWorld.
      var transfLocal = (reference == null) ? Matrix.Identity : reference.TransformationInWorld.Inverse();
      var transfRelative = Matrix.Multiply(transfLocal, transfGlobal);
      for (int i = 0; i < points.Length; ++i)
        points[i] = Vector3.Multiply(points[i], transfRelative);
      return points;
    }

    /// <summary>
    /// Only changes of the "Value" property trigger work; events for other property attributes are
    /// ignored.
    /// </summary>
    private void OnSizeChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName != "Value")
        return;
      var propertyVector3 = sender as IProperty<Vector3>;
      if (propertyVector3 != null)
        UpdateGeometry(propertyVector3.Value);
    }

    private void OnModeChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName != "Value")
        return;
      UpdateMaterial();
    }

    private void OnStateChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName != "Value")
        return;
      UpdateMaterial();
    }

    /// <summary>
    /// Moving the volume changes where it falls relative to each robot node, so every projection is
    /// rebuilt.
    /// </summary>
    private void OnTransformationChanged(object sender, EventArgs e)
    {
      UpdateProjections();
    }

    /// <summary>
    /// Shows or hides every extrude feature on the component that owns the property, which includes
    /// each projection.
    /// </summary>
    private void OnShowProjectionChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName != "Value")
        return;  
      
      var propertyShowProjections = sender as IProperty<bool>;
      if (propertyShowProjections != null) 
      {
        var owner = propertyShowProjections.Container as ISimComponent;
        foreach (var feature in owner.Features)
        {
          if (feature is IExtrudeFeature)
            feature.IsVisible = propertyShowProjections.Value;
        }
      }
    }

    /// <summary>
    /// Builds one XML fragment with the escaped component name, the raw mode string and one line
    /// per world-space point. Only the name is escaped.
    /// </summary>
    public string ToXml(string indentation = "")
    {
      var pointsInWorld = GetPointsInWorld();

      string content = "";
      content += indentation + "<monitoringVolume>\n";
      content += indentation + "  <name>" + System.Security.SecurityElement.Escape(Component.Name) + "</name>\n";
      content += indentation + "  <mode>" + ModeString + "</mode>\n";
      content += indentation + "  <points>\n";
      foreach (var point in pointsInWorld)
      {
        // Coordinates are divided by 1000 and formatted with the invariant culture, so world point
        // (1500, -500, 1000) becomes "1.5 -0.5 1" regardless of locale.
        content += indentation + "    " + string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} {1} {2}", point.X / 1000, point.Y / 1000, point.Z / 1000) + "\n";
      }
      content += indentation + "  </points>\n";
      content += indentation + "</monitoringVolume>\n";
      return content;
    }

    /// <summary>
    /// Deletes and recreates the projection for each robot returned by SSMPlugin.Robots() that has
    /// a CASnode, then recolours, because the new projection geometry has no material yet.
    /// </summary>
    public void UpdateProjections()
    {
      foreach (var robot in SSMPlugin.Robots())
      {
        if (robot.CASnode != null)
        {
          RemoveProjection(robot.CASnode);
          CreateProjection(robot.CASnode);
        }
      }
      UpdateMaterial();
    }

    /// <summary>
    /// Projects the outline into the given node's frame, drops Z to flatten it onto the node's XY
    /// plane and draws the closed convex hull inside an extrude feature.
    /// </summary>
    protected void CreateProjection(ISimNode zaldetor)
    {
      // Maps points from this component's local frame into the node's frame.
      var relativeTransform = Matrix.Multiply(zaldetor.TransformationInWorld.Inverse(), Component.TransformationInWorld);


      // One projection exists per node parent name; two nodes whose parents share a name would
      // share one feature.
      var extrudeFeature = Component.FindFeature(zaldetor.Parent.Name) as IExtrudeFeature;
      if (extrudeFeature == null)
      {
        extrudeFeature = Component.RootFeature.CreateFeature<IExtrudeFeature>();
        extrudeFeature.Name = zaldetor.Parent.Name;
        // The reference offset of -0.25 in Z, combined with a length of 0.5, centres the extrusion
        // on the projection plane, spanning Z -0.25 to 0.25.
        extrudeFeature.TransformationInReference = new Matrix( 1, 0, 0, 0,
                                                               0, 1, 0, 0,
                                                               0, 0, 1, 0,
                                                               0, 0, -0.25, 1);
        extrudeFeature.GetProperty("Length").Value = (0.5).ToString();
      }
      // Placing the feature by the inverse relative transform puts its plane back at the node's
      // frame as seen from this component.
      extrudeFeature.TransformationInNode = (relativeTransform.Inverse() * extrudeFeature.TransformationInReference);

      IGeometryFeature geo = null; 
      if (extrudeFeature.ChildCount > 0)
        geo = extrudeFeature.Children[0] as IGeometryFeature;
      if (geo == null)
      {
        geo = extrudeFeature.CreateFeature<IGeometryFeature>();
        geo.ShowBackfaces = true;
        geo.GetProperty("Pickable").Value = false;
      }

      ILineSet linesUnion = null;
      if (geo.Geometry.GeometrySets.Count > 0)
        linesUnion = geo.Geometry.GeometrySets[0] as ILineSet;
      if (linesUnion == null)
      {
        linesUnion = geo.Geometry.CreateGeometrySet(GeometrySetType.Lines) as ILineSet;
        linesUnion.HasMaterialInheritance = false;
      }

      var allPoints = GetPoints();
      for (int i=0;i<allPoints.Length;++i)
      {
        allPoints[i] = Vector3.Multiply(allPoints[i], relativeTransform);
        // Flattening before the hull makes the hull a 2D outline. For a box, the hull is the
        // footprint as seen in the node's frame.
        allPoints[i].Z = 0;
      }


      var convexHull = QuickHull.ComputeHull(allPoints);
      if (convexHull.Length > 0)
        convexHull = convexHull.Concat(new Vector3[] { convexHull [ 0 ]} ).ToArray();

      linesUnion.Clear();
      linesUnion.AddPolyline(convexHull);
      geo.Rebuild();


      // A new projection follows the current show-projection setting, so rebuilding does not make
      // hidden projections reappear.
      var propertyShowProjections = Component.GetProperty(CASdefines.monitoringVolumeShowProjection) as IProperty<bool>;
      if (propertyShowProjections !=null)
        extrudeFeature.IsVisible = propertyShowProjections.Value;
    }

    /// <summary>
    /// Finds the projection by the node parent's name, so it removes whatever extrude feature
    /// carries that name, and does nothing if none exists.
    /// </summary>
    protected void RemoveProjection(ISimNode zaldetor)
    {
      var extrudeFeature = Component.FindFeature(zaldetor.Parent.Name) as IExtrudeFeature;
      if (extrudeFeature != null)
      {
        extrudeFeature.Delete();
      }
    }
  }
}
