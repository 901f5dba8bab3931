/*
 * Computes and caches, per item, an axis-aligned contact box from the item's shape file, driven by
 * its aegiscombatContact attributes. Named elements, or every element when autoFit is set,
 * contribute their transformed corners, and the box is then lengthened along its longest axis and
 * grown.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using Vintagestory.API.Client; using Vintagestory.API.Common; using Vintagestory.API.MathTools;
namespace Aegis.Combat;
public sealed class CombatContactShape {
  private readonly Dictionary<Item,Cuboidf> bounds=new();
  /// <summary>
  /// Only successful results are cached, so a failing item is re-read on every call. Without
  /// autoFit, a missing, empty or blank-containing name list rejects the item.
  /// </summary>
  public bool TryGet(ICoreAPI api,Item item,out Cuboidf box){ if(bounds.TryGetValue(item,out box)) return true; var contact=item.Attributes?["aegiscombatContact"]; var names=contact?["elements"].AsArray<string>(null); var autoFit=contact?["autoFit"].AsBool()==true; if(!autoFit && (names?.Length is not > 0 || names.Any(string.IsNullOrEmpty))) return false;
    if(item.Shape?.Base==null) return false; var shape=api.Assets.Get(item.Shape.Base.CopyWithPathPrefixAndAppendixOnce("shapes/",".json")).ToObject<Shape>(); shape.ResolveReferences(api.Logger,item.Code.ToString());
    // A listed name absent from the shape throws rather than returning false.
    if(!autoFit) foreach(var name in names!) if(shape.GetElementByName(name,StringComparison.OrdinalIgnoreCase)==null) throw new InvalidDataException("Missing melee element "+name+" in "+item.Code);
    // Each element's matrix is its parent's times its own, so children inherit placement; its
    // eight corners run from zero to size over 16 on each axis.
    var points=new List<Vec4f>(); void collect(ShapeElement[] elements,Matrixf parent){ foreach(var element in elements){ var local=parent.Clone().Mul(element.GetLocalTransformMatrix(0)); if((autoFit||names!.Contains(element.Name,StringComparer.OrdinalIgnoreCase)) && element.From!=null && element.To!=null){ var a=element.From; var b=element.To; for(int i=0;i<8;i++) points.Add(local.TransformVector(new((i&1)==0?0:(float)(b[0]-a[0])/16,(i&2)==0?0:(float)(b[1]-a[1])/16,(i&4)==0?0:(float)(b[2]-a[2])/16,1))); } if(element.Children!=null) collect(element.Children,local); } }
    collect(shape.Elements,new Matrixf()); if(points.Count==0) return false; box=new Cuboidf(points.Min(p=>p.X),points.Min(p=>p.Y),points.Min(p=>p.Z),points.Max(p=>p.X),points.Max(p=>p.Y),points.Max(p=>p.Z));
    var extension=contact?["reachExtension"].AsFloat()??0; var grow=contact?["grow"].AsFloat()??0f; if(!float.IsFinite(extension)||extension<0f||extension>2f||!float.IsFinite(grow)||grow<0f||grow>.5f) return false;
    // Ties favour X, then Y: sizes 0.2, 1.1 and 0.1 put the extension on Y2.
    if(box.XSize>=box.YSize && box.XSize>=box.ZSize) box.X2+=extension; else if(box.YSize>=box.ZSize) box.Y2+=extension; else box.Z2+=extension; bounds[item]=box.OmniGrowBy(grow); return true;
  }
}
