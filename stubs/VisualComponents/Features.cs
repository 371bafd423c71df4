// Stand-in for the Visual Components API (VisualComponents.Create3D), which cannot be had here:
// features and geometry sets that keep what is put into them. Nothing is rendered.
using System;
using System.Collections.Generic;

namespace VisualComponents.Create3D
{
  public enum GeometrySetType { Triangle, Lines, LineSet = Lines }

  public interface IMaterial
  {
    string Name { get; }
  }

  public class Material : IMaterial
  {
    public Material(string name) { Name = name; }
    public string Name { get; private set; }
  }

  public interface IFeature
  {
    string Name { get; set; }
    bool IsVisible { get; set; }
    IList<IFeature> Children { get; }
    int ChildCount { get; }
    Matrix TransformationInReference { get; set; }
    Matrix TransformationInNode { get; set; }
    void SetName(string name);
    T CreateFeature<T>() where T : class, IFeature;
    IProperty GetProperty(string name);
    void Delete();
  }

  public interface IGeometrySet
  {
    IMaterial Material { get; set; }
    bool HasMaterialInheritance { get; set; }
    void Clear();
  }

  public interface ILineSet : IGeometrySet
  {
    IList<Vector3[]> Lines { get; }
    void AddPolyline(Vector3[] points);
    void AddLine(Vector3 start, Vector3 end);
  }

  public interface ITriangleSet : IGeometrySet
  {
    void AddPoints(Vector3[] points);
    void AddTriangle(int a, int b, int c);
  }

  public interface IGeometry
  {
    IList<IGeometrySet> GeometrySets { get; }
    IGeometrySet CreateGeometrySet(GeometrySetType type);
  }

  public interface IGeometryFeature : IFeature
  {
    IGeometry Geometry { get; }
    bool ShowBackfaces { get; set; }
    void Rebuild();
    void MakeUnique();
  }

  public interface IExtrudeFeature : IFeature
  {
  }

  public class Feature : PropertyContainer, IFeature
  {
    private Feature m_parent;
    private Matrix m_transformation = Matrix.Identity;

    public string Name { get; set; } = "";
    public bool IsVisible { get; set; } = true;
    public IList<IFeature> Children { get; } = new List<IFeature>();
    public int ChildCount { get { return Children.Count; } }

    public Matrix TransformationInReference
    {
      get { return m_transformation; }
      set { m_transformation = value; }
    }

    public Matrix TransformationInNode
    {
      get { return m_parent == null ? m_transformation : m_parent.TransformationInNode * m_transformation; }
      set { m_transformation = m_parent == null ? value : m_parent.TransformationInNode.Inverse() * value; }
    }

    public void SetName(string name) { Name = name; }

    public T CreateFeature<T>() where T : class, IFeature
    {
      Feature feature;
      if (typeof(T) == typeof(IGeometryFeature))
        feature = new GeometryFeature();
      else if (typeof(T) == typeof(IExtrudeFeature))
        feature = new ExtrudeFeature();
      else
        throw new NotSupportedException(typeof(T).Name);
      feature.m_parent = this;
      Children.Add(feature);
      return feature as T;
    }

    public void Delete()
    {
      if (m_parent != null)
        m_parent.Children.Remove(this);
      m_parent = null;
    }

    internal IEnumerable<IFeature> Descendants()
    {
      foreach (Feature child in Children)
      {
        yield return child;
        foreach (IFeature feature in child.Descendants())
          yield return feature;
      }
    }
  }

  public class ExtrudeFeature : Feature, IExtrudeFeature
  {
    public ExtrudeFeature()
    {
      CreateProperty(typeof(string), PropertyConstraintType.None, "Length");
    }
  }

  public class GeometryFeature : Feature, IGeometryFeature, IGeometry
  {
    public GeometryFeature()
    {
      CreateProperty(typeof(bool), PropertyConstraintType.None, "Pickable").Value = true;
    }

    public IGeometry Geometry { get { return this; } }
    public bool ShowBackfaces { get; set; }
    public IList<IGeometrySet> GeometrySets { get; } = new List<IGeometrySet>();

    public IGeometrySet CreateGeometrySet(GeometrySetType type)
    {
      IGeometrySet set = type == GeometrySetType.Triangle ? (IGeometrySet)new TriangleSet() : new LineSet();
      GeometrySets.Add(set);
      return set;
    }

    /// <summary>
    /// Rebuild does nothing in this stub, unlike Visual Components, where it rebuilds the feature
    /// and its geometry.
    /// </summary>
    public void Rebuild() { }
    public void MakeUnique() { }
  }

  public class LineSet : ILineSet
  {
    public IMaterial Material { get; set; }
    public bool HasMaterialInheritance { get; set; }
    public IList<Vector3[]> Lines { get; } = new List<Vector3[]>();
    public void Clear() { Lines.Clear(); }
    public void AddPolyline(Vector3[] points) { Lines.Add((Vector3[])points.Clone()); }
    public void AddLine(Vector3 start, Vector3 end) { Lines.Add(new Vector3[] { start, end }); }
  }

  public class TriangleSet : ITriangleSet
  {
    public IMaterial Material { get; set; }
    public bool HasMaterialInheritance { get; set; }
    public IList<Vector3> Points { get; } = new List<Vector3>();
    public IList<int> Triangles { get; } = new List<int>();
    public void Clear() { Points.Clear(); Triangles.Clear(); }
    public void AddPoints(Vector3[] points) { foreach (Vector3 p in points) Points.Add(p); }
    public void AddTriangle(int a, int b, int c) { Triangles.Add(a); Triangles.Add(b); Triangles.Add(c); }
  }
}
