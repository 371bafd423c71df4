/*
 * Builds and refreshes triangle-mesh nodes. Create adds a child node with a non-pickable geometry
 * feature named "Volume" holding an empty triangle set, and Update and SetMaterial find that
 * feature again by this name. Both return false when the node is null or no such feature has a
 * triangle set as its first geometry set.
 */
using VisualComponents.Create3D;

namespace ZALDETOR
{
  public class Volume
  {
    public static ISimNode Create(string name, ISimNode parent)
    {
      ISimNode node = parent.AddChild(name, false);
      IGeometryFeature geometryFeature = node.RootFeature.CreateFeature<IGeometryFeature>();
      geometryFeature.SetName("Volume");
      geometryFeature.GetProperty("Pickable").Value = false;

      ITriangleSet triangleSet = geometryFeature.Geometry.CreateGeometrySet(GeometrySetType.Triangle) as ITriangleSet;
      // The material "transp_red" is looked up through the application from the IoC container, and
      // material inheritance is switched on.
      triangleSet.Material = Caliburn.Micro.IoC.Get<IApplication>().FindMaterial("transp_red", false);
      triangleSet.HasMaterialInheritance = true;
      return node;
    }

    public static bool Update(ISimNode node, Vector3[] points)
    {
      if (node != null)
      {
        foreach (IFeature feature in node.Features)
        {
          IGeometryFeature geometryFeature = feature as IGeometryFeature;
          if (geometryFeature != null && geometryFeature.Name == "Volume")
          {
            if (geometryFeature.Geometry.GeometrySets.Count > 0)
            {
              ITriangleSet triangleSet = geometryFeature.Geometry.GeometrySets[0] as ITriangleSet;
              if (triangleSet != null)
              {
                // Old triangles are always dropped first, so a null points array leaves the volume
                // empty.
                triangleSet.Clear();
                if (points != null)
                {
                  triangleSet.AddPoints(points);
                  // Each consecutive triple of points forms one triangle, e.g. six points give
                  // triangles (0,1,2) and (3,4,5).
                  for (int i = 0; i < points.Length; i += 3)
                  {
                    triangleSet.AddTriangle(i, i + 1, i + 2);
                  }
                }
                // Rebuild follows the change, and the method returns after the first matching
                // feature.
                geometryFeature.Rebuild();
                return true;
              }
            }
          }
        }
      }
      return false;
    }

    public static bool SetMaterial(ISimNode node, IMaterial material)
    {
      if (node != null)
      {
        foreach (IFeature feature in node.Features)
        {
          IGeometryFeature geometryFeature = feature as IGeometryFeature;
          if (geometryFeature != null && geometryFeature.Name == "Volume")
          {
            if (geometryFeature.Geometry.GeometrySets.Count > 0)
            {
              ITriangleSet triangleSet = geometryFeature.Geometry.GeometrySets[0] as ITriangleSet;
              if (triangleSet != null)
              {
                triangleSet.Material = material;
                geometryFeature.Rebuild();
                return true;
              }
            }
          }
        }
      }
      return false;
    }
  }
}
