// Stand-in for the Visual Components API (VisualComponents.Create3D), which cannot be had here:
// nodes and components in a tree, with their transformations, features, behaviours and properties.
using System;
using System.Collections.Generic;
using System.Linq;

namespace VisualComponents.Create3D
{
  /// <summary>
  /// Keeps nodes in a tree: setting Parent moves a node from one parent's child list to the
  /// other's, raises ParentChanged on the node and then ChildAdded on the new parent. A node's
  /// world transformation multiplies its parents' chain down to its own placement, which includes
  /// the motion of its Dof. A SimComponent is a node that is its own component root and keeps its
  /// name in a "Name" property. FindNode and FindBehavior search the component's own subtree and
  /// stop at nested components. Deleting a component also removes it from its World.
  /// </summary>
  public class ChildAddedEventArgs : EventArgs
  {
    public ChildAddedEventArgs(ISimNode node) { Node = node; }
    public ISimNode Node { get; private set; }
  }

  public enum BehaviorType { JogInfo, OneToOneInterface }

  public interface IBehavior
  {
    string Name { get; }
    BehaviorType Type { get; }
    ISimNode Node { get; }
  }

  public interface IOneToOneInterface : IBehavior
  {
  }

  public interface IJogInfo : IBehavior
  {
    double Scale { get; }
  }

  public class Behavior : IOneToOneInterface, IJogInfo
  {
    /// <summary>Creates the behaviour in the node.</summary>
    public Behavior(string name, BehaviorType type, SimNode node, double scale = 1.0)
    {
      Name = name;
      Type = type;
      Node = node;
      Scale = scale;
      node.m_behaviors.Add(this);
    }

    public string Name { get; private set; }
    public BehaviorType Type { get; private set; }
    public ISimNode Node { get; private set; }
    public double Scale { get; private set; }
  }

  public interface IComponentMetadata
  {
    double Reach { get; }
    double MaxPayload { get; }
  }

  public class ComponentMetadata : IComponentMetadata
  {
    public double Reach { get; set; }
    public double MaxPayload { get; set; }
  }

  public interface ISimNode
  {
    string Name { get; set; }
    ISimNode Parent { get; set; }
    IEnumerable<ISimNode> Children { get; }
    ISimComponent Component { get; }
    bool IsComponentRoot { get; }
    bool IsVisible { get; set; }
    Matrix TransformationInReference { get; set; }
    Matrix TransformationInWorld { get; }
    IBoundBox BoundBox { get; }
    IDof Dof { get; }
    IEnumerable<IBehavior> Behaviors { get; }
    IFeature RootFeature { get; }
    IEnumerable<IFeature> Features { get; }
    ISimNode AddChild(string name, bool asComponent);
    void Delete();
    event EventHandler<ChildAddedEventArgs> ChildAdded;
    event EventHandler ParentChanged;
    event EventHandler TransformationChanged;
  }

  public interface ISimComponent : ISimNode
  {
    IList<IProperty> Properties { get; }
    ISimNode RootNode { get; }
    IComponentMetadata ComponentMetadata { get; }
    IProperty GetProperty(string name);
    IProperty CreateProperty(Type type, PropertyConstraintType constraint, string name);
    ISimNode FindNode(string name);
    IFeature FindFeature(string name);
    IBehavior FindBehavior(string name);
  }

  public class SimNode : ISimNode
  {
    private ISimNode m_parent;
    private Matrix m_transformation = Matrix.Identity;
    private readonly List<ISimNode> m_children = new List<ISimNode>();
    private readonly Feature m_rootFeature = new Feature();
    internal readonly List<IBehavior> m_behaviors = new List<IBehavior>();

    public SimNode(string name) { Name = name; }

    public virtual string Name { get; set; }
    public bool IsVisible { get; set; } = true;
    public IBoundBox BoundBox { get; set; } = new BoundBox(new Vector3(), new Vector3());
    public IDof Dof { get; set; }
    public IEnumerable<IBehavior> Behaviors { get { return m_behaviors; } }
    public IEnumerable<ISimNode> Children { get { return m_children.ToArray(); } }
    public IFeature RootFeature { get { return m_rootFeature; } }
    public IEnumerable<IFeature> Features { get { return m_rootFeature.Descendants(); } }
    public virtual bool IsComponentRoot { get { return false; } }
    public ISimComponent Component { get { return IsComponentRoot ? (ISimComponent)this : m_parent?.Component; } }

    public event EventHandler<ChildAddedEventArgs> ChildAdded;
    public event EventHandler ParentChanged;
    public event EventHandler TransformationChanged;

    /// <summary>Setting it moves the node under another parent (null: none).</summary>
    public ISimNode Parent
    {
      get { return m_parent; }
      set
      {
        if (m_parent == value)
          return;
        (m_parent as SimNode)?.m_children.Remove(this);
        m_parent = value;
        SimNode parent = value as SimNode;
        if (parent != null)
          parent.m_children.Add(this);
        ParentChanged?.Invoke(this, EventArgs.Empty);
        if (parent != null)
          parent.ChildAdded?.Invoke(parent, new ChildAddedEventArgs(this));
      }
    }

    /// <summary>The node's own placement, then the motion of its degree of freedom.</summary>
    public Matrix TransformationInReference
    {
      get { return Dof == null ? m_transformation : m_transformation * ((Create3D.Dof)Dof).Motion(); }
      set
      {
        m_transformation = value;
        TransformationChanged?.Invoke(this, EventArgs.Empty);
      }
    }

    public Matrix TransformationInWorld
    {
      get { return m_parent == null ? TransformationInReference : m_parent.TransformationInWorld * TransformationInReference; }
    }

    public ISimNode AddChild(string name, bool asComponent)
    {
      SimNode child = new SimNode(name);
      child.Parent = this;
      return child;
    }

    public virtual void Delete()
    {
      Parent = null;
    }

    internal IEnumerable<SimNode> NodesOfComponent()
    {
      yield return this;
      foreach (SimNode child in m_children.OfType<SimNode>().Where(c => !c.IsComponentRoot))
        foreach (SimNode node in child.NodesOfComponent())
          yield return node;
    }
  }

  public class SimComponent : SimNode, ISimComponent
  {
    private readonly PropertyContainer m_properties;
    private readonly IProperty<string> m_name;
    internal World m_world;

    public SimComponent(string name) : base(name)
    {
      m_properties = new PropertyContainer(this);
      m_name = m_properties.CreateProperty(typeof(string), PropertyConstraintType.None, "Name") as IProperty<string>;
      m_name.Value = name;
      m_properties.CreateProperty(typeof(string), PropertyConstraintType.None, "BOMname");
    }

    public override string Name
    {
      get { return m_name == null ? "" : m_name.Value; }
      set { if (m_name != null) m_name.Value = value; }
    }

    public override bool IsComponentRoot { get { return true; } }
    public IList<IProperty> Properties { get { return m_properties.Properties; } }
    public ISimNode RootNode { get { return this; } }
    public IComponentMetadata ComponentMetadata { get; set; }
    public IRobot Robot { get; set; }

    public IProperty GetProperty(string name) { return m_properties.GetProperty(name); }

    public IProperty CreateProperty(Type type, PropertyConstraintType constraint, string name)
    {
      return m_properties.CreateProperty(type, constraint, name);
    }

    public ISimNode FindNode(string name)
    {
      return NodesOfComponent().FirstOrDefault(n => n.Name == name);
    }

    public IFeature FindFeature(string name)
    {
      return Features.FirstOrDefault(f => f.Name == name);
    }

    public IBehavior FindBehavior(string name)
    {
      return NodesOfComponent().SelectMany(n => n.Behaviors).FirstOrDefault(b => b.Name == name);
    }

    /// <summary>Deleting a component removes it from the world.</summary>
    public override void Delete()
    {
      if (m_world != null)
        m_world.Remove(this);
      base.Delete();
    }
  }
}
