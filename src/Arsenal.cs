/*
 * Loads mesh and texture files from an assets folder beside the plugin assembly and puts them on
 * game items in place of their original look. Meshes and textures are cached by name, and two
 * shared materials are created on first use. Replace hides an item's renderers, hangs a new mesh
 * under its attach point and swaps its icon. Listed special ids get a rune-glowing alloy material,
 * which Bolt also needs before it does anything.
 */
using System.Collections.Generic; using System.IO; using System.Linq; using UnityEngine; using UnityEngine.Rendering;
namespace EvreRia.DualCrossbows { internal static class Arsenal { private static readonly string Root=Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location),"assets"); private static readonly Dictionary<string,Mesh> meshes=new Dictionary<string,Mesh>(); private static readonly Dictionary<string,Texture2D> textures=new Dictionary<string,Texture2D>(); private static Material material,alloy;
/// <summary>
/// The cache check also tests the texture itself, so a destroyed Unity texture is loaded again.
/// Icons pass mip=false and get bilinear filtering. An image that fails to decode raises
/// IOException.
/// </summary>
internal static Texture2D Tex(string name,bool mip=true){Texture2D t;if(textures.TryGetValue(name,out t)&&t)return t;t=new Texture2D(2,2,TextureFormat.RGBA32,mip);if(!ImageConversion.LoadImage(t,File.ReadAllBytes(Path.Combine(Root,name+".png")),true))throw new IOException(name);t.filterMode=mip?FilterMode.Trilinear:FilterMode.Bilinear;t.wrapMode=TextureWrapMode.Clamp;textures[name]=t;return t;}
/// <summary>
/// The file holds a 4-char tag, a vertex count and an index count, then 32 bytes per vertex
/// (position, normal, uv) and 4 bytes per index. The exact length must match: 4 vertices and 6
/// indices give 12+128+24=164. A UInt32 index format allows more than 65535 vertices.
/// </summary>
private static Mesh MeshFor(string id){Mesh m;if(meshes.TryGetValue(id,out m)&&m)return m;using(var r=new BinaryReader(File.OpenRead(Path.Combine(Root,id+".mesh")))){if(new string(r.ReadChars(4))!="BRM1")throw new IOException(id);int v=r.ReadInt32(),t=r.ReadInt32();if(v<1||v>500000||t<3||t>3000000||t%3!=0||r.BaseStream.Length!=12+32L*v+4L*t)throw new IOException("Invalid mesh "+id);var p=new Vector3[v];var n=new Vector3[v];var u=new Vector2[v];var i=new int[t];for(int k=0;k<v;k++){p[k]=new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());n[k]=new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());u[k]=new Vector2(r.ReadSingle(),r.ReadSingle());}for(int k=0;k<t;k++){i[k]=r.ReadInt32();if(i[k]<0||i[k]>=v)throw new IOException("Invalid triangle "+id);}m=new Mesh{name="BR_DC_"+id,indexFormat=IndexFormat.UInt32,vertices=p,normals=n,uv=u,triangles=i};m.RecalculateBounds();meshes[id]=m;return m;}}
/// <summary>
/// Falls back to the legacy diffuse shader, so each property is set only if that shader has it.
/// </summary>
private static Material Mat(){if(material)return material;var shader=Shader.Find("Standard");if(!shader)shader=Shader.Find("Legacy Shaders/Diffuse");if(!shader)throw new IOException("No supported shader");material=new Material(shader){mainTexture=Tex("color"),color=Color.white};if(material.HasProperty("_Metallic"))material.SetFloat("_Metallic",.12f); if(material.HasProperty("_Glossiness"))material.SetFloat("_Glossiness",.22f);
 if(material.HasProperty("_EmissionMap")){material.SetTexture("_EmissionMap",Tex("emission"));material.SetColor("_EmissionColor",Color.white);material.EnableKeyword("_EMISSION");}
 return material;}
/// <summary>
/// Returns without change until Replace has built the alloy material for a special id. It hides
/// only MeshRenderers, not skinned ones.
/// </summary>
internal static void Bolt(GameObject g,string id){if(!alloy)return;var mesh=MeshFor("bolt_"+id);foreach(var old in g.GetComponentsInChildren<MeshRenderer>(true))old.enabled=false;var o=new GameObject("BR arrowhead "+id);o.transform.SetParent(g.transform,false);o.AddComponent<MeshFilter>().sharedMesh=mesh;o.AddComponent<MeshRenderer>().sharedMaterial=alloy;}
/// <summary>
/// Skipped in batch mode. Padding the id with spaces matches whole words only, so "tide" counts but
/// "tid" does not. The alloy material copies the base one, then swaps its texture and uses brighter
/// rune emission.
/// </summary>
internal static void Replace(GameObject item,string id,bool weapon){if(Application.isBatchMode)return;var mesh=MeshFor(id);var mat=Mat();bool hero=(" arcana molten polar nereid sigil cinder arachne rime tide hydra ").Contains(" "+id+" ");if(hero){if(!alloy){alloy=new Material(mat){mainTexture=Tex("alloy")};if(alloy.HasProperty("_EmissionMap")){alloy.SetTexture("_EmissionMap",Tex("runes"));alloy.SetColor("_EmissionColor",Color.white*1.65f);alloy.EnableKeyword("_EMISSION");}}mat=alloy;}
 // Weapons must have an attach point; other items get an empty one.
 var attach=item.GetComponentsInChildren<Transform>(true).FirstOrDefault(t=>t.name=="attach"||t.name=="attach_skin");if(!attach&&weapon)throw new IOException("Missing attach on "+item.name);if(!attach){var at=new GameObject("attach");at.transform.SetParent(item.transform,false);attach=at.transform;}
 // Every renderer, skinned ones included, is hidden before the new mesh is added under attach. The
 // icon sprite covers the whole texture with a centred pivot.
 foreach(var renderer in item.GetComponentsInChildren<Renderer>(true))renderer.enabled=false;var model=new GameObject("BR_DC_Arsenal");model.transform.SetParent(attach,false);model.AddComponent<MeshFilter>().sharedMesh=mesh;model.AddComponent<MeshRenderer>().sharedMaterial=mat;if(hero&&weapon)model.AddComponent<Plugin.RelicGlow>().theme=id; if(weapon)model.transform.localRotation=Quaternion.identity;var tex=Tex("icon_"+id,false);var icon=Sprite.Create(tex,new Rect(0,0,tex.width,tex.height),new Vector2(0.5f,.5f));Plugin.Set(item.GetComponent<ItemDrop>().m_itemData.m_shared,"m_icons",new[]{icon});}}
}
