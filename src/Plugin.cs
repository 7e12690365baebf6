/*
 * Adds a dual-crossbow weapon by patching game methods through Harmony when the plugin wakes, and
 * drives a dodge that fires an optional two-bolt volley. BeginDodge checks stamina and reads the
 * movement keys, then sweeps a capsule and grounds the landing point; it stores the route in
 * instance fields that FixedUpdate and MoveDodge advance each physics step. A damage prefix reads
 * the same dodgePlayer and dodgeImmuneUntil fields to drop damage during a short window. Dodge
 * events are written to the player's ZDO as counters, and reflection helpers call game members by
 * name, giving null when a member is not found.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
namespace EvreRia.DualCrossbows{
[BepInPlugin(Guid,"Mythic Crossbows","0.4.3")] public sealed partial class Plugin:BaseUnityPlugin{
static Material trailMaterial;
static Material smokeMaterial;
Player dodgePlayer;float dodgeImmuneUntil;
public const string Guid="alvonia.evreria.dualcrossbows",Weapon="BR_DualCrossbows",Pack="BR_CrossbowMagazine";
internal static Plugin Instance;internal const float ShotInterval=.20f,ReloadSeconds=1.65f;
const string ZActive="br.dc.active",ZPose="br.dc.pose",ZShot="br.dc.shot",ZPitch="br.dc.pitch",ZYaw="br.dc.yaw",ZAimRange="br.dc.aimrange";
Harmony harmony;GameObject root,weapon,pack,bolt;object nativeDualState,nativeDualType;bool nativeDualReady;
int selectedAmmo,barrageRemaining;
bool windReload,windInputSpent;float chargeStarted,windReleaseUntil;int chargeStage;const string ZCharge="br.dc.charge",ZWind="br.dc.wind";
float dodgeReady,dodgeStart,dodgeEnd,barrageReady;Vector3 dodgeFrom,dodgeTo,dodgeCurve;bool dodging,blink;
int evadeSerial;float holdAimUntil,aimRaisedAt,queuedShotUntil;bool aimRequested;const string ZEvade="br.dc.evade",ZBarrage="br.dc.barrage";
const string ZAmmo="br.dc.ammo",ZTier="br.dc.tier";
ItemDrop.ItemData current;int nextHand=0,shotSerial=0,reloadAmmo;const string ZReload="br.dc.reload";float reloadStarted,nextShot,reloadEnd,nextRegister=2,nextState;
bool manualReload;float statusUntil;GUIStyle hudStyle;bool operational,reported;
static Player aimCachePlayer;static Vector3 aimCachePoint;
internal const int AmmoCraftAmount=20;
bool waitingPose;GUIStyle hudSmall,hudValue;const float WindSpeed=48f;GameObject windFx;
static Material additive,dustMat,windRibbon,firePuff,windDust,nativeGustMat;static bool nativeGustResolved;
static Material streakMaterial,coreMaterial;static Mesh coreMesh;static GameObject valkyrieSpinTemplate;static bool valkyrieSpinResolved;
static Material shadowHeadMaterial;static AudioClip[] turretClips;static AudioClip valkyrieChargeClip;static bool valkyrieAudioResolved;
/// <summary>
/// LayerMask.GetMask returns 0 when none of the named layers exist, so the default raycast layers
/// are used instead of a mask that hits nothing.
/// </summary>
static LayerMask SolidMask(){int mask=LayerMask.GetMask("Default","static_solid","Default_small","piece","piece_nonsolid","terrain","vehicle","character","character_net");return mask==0?Physics.DefaultRaycastLayers:mask;}
/// <summary>
/// Null colliders, triggers and colliders above or below the player in the transform hierarchy
/// count as the player's own and are ignored by the casts.
/// </summary>
static bool Self(Player p,Collider c){return !c||c.isTrigger||c.transform.IsChildOf(p.transform)||p.transform.IsChildOf(c.transform);}
/// <summary>
/// Casts a capsule of radius .34 spanning .42 to 1.35 m above the feet. Walls (normal.y below .75)
/// cut travel to the hit distance minus a .12 margin, while floors and gentle slopes are ignored.
/// Example: a 6 m move with a wall at 4 m stops at 3.88 m.
/// </summary>
static Vector3 Sweep(Player p,Vector3 from,Vector3 to){Vector3 d=to-from;float max=d.magnitude;if(max<.001f)return from;float dist=max;
 foreach(RaycastHit h in Physics.CapsuleCastAll(from+Vector3.up*.42f,from+Vector3.up*1.35f,.34f,d/max,max+.08f,SolidMask(),QueryTriggerInteraction.Ignore))
  if(!Self(p,h.collider)&&h.normal.y<.75f)dist=Mathf.Min(dist,Mathf.Max(0,h.distance-.12f));return from+d/max*dist;}
/// <summary>
/// Casts down from 1.6 m above pos over 3.8 m, so it reaches 2.2 m below, and checks hits nearest
/// first. The first upward-facing hit (normal.y at least .55) sets y to the hit point plus .06, and
/// it succeeds only if that is within 1.5 m of pos.
/// </summary>
static bool Ground(Player p,Vector3 pos,out Vector3 grounded){grounded=pos;
 foreach(RaycastHit h in Physics.RaycastAll(pos+Vector3.up*1.6f,Vector3.down,3.8f,SolidMask(),QueryTriggerInteraction.Ignore).OrderBy(x=>x.distance))
  if(!Self(p,h.collider)&&h.normal.y>=.55f){grounded.y=h.point.y+.06f;return Mathf.Abs(grounded.y-pos.y)<1.5f;}return false;}
void BeginDodge(Player p,ZDO z){
 // Call returns null when HaveStamina is not found, so the stamina check is then skipped rather
 // than blocking the dodge.
 if(Call(p,"HaveStamina",12f) is bool stamina&&!stamina)
  {Notice("Out of stamina");return;}
 // The look direction is flattened, and the body's facing is used when looking almost straight up
 // or down.
 Vector3 f=Vector3.ProjectOnPlane(Look(p),Vector3.up);
 if(f.sqrMagnitude<.01f)f=p.transform.forward;f.Normalize();Vector3 r=Vector3.Cross(Vector3.up,f).normalized;
 // Pressing A and D together gives side 0. Sideways wins over back and forward, and with no key
 // pressed the step goes forward.
 float side=(Input.GetKey(KeyCode.D)?1:0)-(Input.GetKey(KeyCode.A)?1:0);
 bool back=Input.GetKey(KeyCode.S);bool forward=Input.GetKey(KeyCode.W);
 // A blink needs S with no sideways key. It travels 6 m in .13 s, where a quick step travels 3 m
 // in .32 s.
 blink=back&&Mathf.Abs(side)<.1f;
 Vector3 dir=Mathf.Abs(side)>.1f?r*Mathf.Sign(side):(back?-f:f);
 Vector3 from=p.transform.position;Vector3 pathTo=Sweep(p,from,from+dir*(blink?6:3));Vector3 to;
 // Dodges shorter than .7 m after sweeping and grounding are rejected and cost no stamina.
 if(!Ground(p,pathTo,out to)||Vector3.Distance(from,to)<.7f){Notice("Dodge blocked");return;}
 if(Mathf.Abs(to.y-from.y)>1.5f){Notice("Terrain blocks dodge");return;}
 // The free volley fires only on a blink, and only when both hands hold ammo and the listed
 // durability and 16-stamina checks pass.
 if(blink&&reloadHand<0&&Count(current,0)>0&&Count(current,1)>0
  &&(!current.m_shared.m_useDurability||current.m_durability>=.2f)
  &&(!(Call(p,"HaveStamina",16f) is bool volleyStamina)||volleyStamina))
  {DualPose pose=p.GetComponent<DualPose>();Vector3 tgt=AimTarget(p);
   // Both muzzles must resolve before either hand fires, so the volley never fires a single bolt
   // for this reason.
   if(pose&&pose.TryMuzzle(0,tgt,out _,true)&&pose.TryMuzzle(1,tgt,out _,true))
    {bool a=Shoot(p,current,0,true),b=Shoot(p,current,1,true);
     // The volley counter rises only when both shots succeed.
     if(a&&b)z.Set("br.dc.volley",z.GetInt("br.dc.volley",0)+1);
     nextShot=Time.time+ShotInterval;}}
 // Only the 12-stamina dodge cost is spent here, after every rejection has passed.
 Call(p,"UseStamina",12f);
 // A dodge cancels any reload in progress and any remaining barrage shots.
 reloadHand=-1;manualReload=false;barrageRemaining=0;
 dodgeFrom=from;dodgeTo=to;dodgeCurve=Vector3.zero;dodgeStart=Time.time;dodgeEnd=Time.time+(blink?.13f:.32f);
 // Immunity lasts .5 s, longer than either dodge movement.
 dodgeImmuneUntil=Time.time+.50f;dodgePlayer=p;
 // The side value is 2 for a blink, otherwise -1, 0 or 1. The next dodge is allowed 1.6 s later.
 dodgeReady=Time.time+1.6f;dodging=true;z.Set("BR_DC_EvadeSide37",blink?2:(int)side);
 // ZEvade packs serial*2 plus a blink bit. The serial is taken from the stored value first, so it
 // never goes backwards. Example: stored 9 gives serial 4, then 5, so a blink stores 11 and a step
 // stores 10.
 evadeSerial=Mathf.Max(evadeSerial,z.GetInt(ZEvade,0)/2);z.Set(ZPose,6);z.Set(ZEvade,(++evadeSerial)*2+(blink?1:0));
 if(blink)ShadowSmoke(from+Vector3.up*.75f);
 Notice(blink?"Shadow step":"Quick step");
}
 /// <summary>
 /// Finds RPC_Damage by name and a HitData parameter. If it is missing or patching fails, only a
 /// warning is logged and dodges still work, just without immunity.
 /// </summary>
 void InstallDodgeImmunity(){try{
  MethodInfo m=typeof(Character).GetMethods(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic)
   .FirstOrDefault(x=>x.Name=="RPC_Damage"&&x.ReturnType==typeof(void)&&x.GetParameters().Any(a=>a.ParameterType==typeof(HitData)));
  if(m!=null)harmony.Patch(m,prefix:new HarmonyMethod(typeof(Plugin),nameof(DodgeDamagePrefix)));
  else Logger.LogWarning("[BR DC] RPC_Damage not found; dodge immunity unavailable");
 }catch(Exception e){Logger.LogWarning("[BR DC] Optional dodge immunity hook: "+e.Message);}}
/// <summary>
/// Returning false skips the damage call. That happens only for the dodging player, before the
/// window ends, and only on the client that owns its ZNetView. Every other character takes damage
/// normally.
/// </summary>
static bool DodgeDamagePrefix(Character __instance){var p=Instance;if(!p||!p.dodgePlayer||__instance!=p.dodgePlayer||Time.time>=p.dodgeImmuneUntil)return true;var v=__instance.GetComponent<ZNetView>();return!v||!v.IsValid()||!v.IsOwner();}
void FixedUpdate(){if(!dodging)return;Player p=dodgePlayer;
 // Switching weapons or losing the local player ends the dodge and clears immunity at once.
 if(!p||p!=Player.m_localPlayer||!IsPair(current)||Held(p)!=current){dodging=false;dodgeImmuneUntil=0;return;}
 // Losing ownership or dying stops movement but leaves immunity to run out on its own timer.
 ZNetView v=p.GetComponent<ZNetView>();if(!v||!v.IsValid()||!v.IsOwner()||(Call(p,"IsDead") is bool dead&&dead)){dodging=false;return;}
 MoveDodge(p);if(!dodging)v.GetZDO().Set(ZPose,0);}
/// <summary>
/// t is normalised over the dodge length, and a floor of .01 s guards against dividing by zero.
/// </summary>
void MoveDodge(Player p){float t=Mathf.Clamp01((Time.time-dodgeStart)/Mathf.Max(.01f,dodgeEnd-dodgeStart));
 float e=Mathf.SmoothStep(0,1,t);Vector3 target=Vector3.Lerp(dodgeFrom,dodgeTo,e);Vector3 position=p.transform.position;
 // Each step sweeps from the player's real position toward the eased target, so walls met
 // mid-dodge stop it. Losing ground ends the dodge at once.
 Vector3 clipped=Sweep(p,position,target);Vector3 g;if(Ground(p,clipped,out g))clipped.y=g.y;else{dodging=false;return;}
 // A blink moves the rigidbody directly and zeroes velocity. A quick step keeps vertical velocity
 // and uses MovePosition.
 Rigidbody rb=p.GetComponent<Rigidbody>();if(rb){if(blink){rb.position=clipped;rb.velocity=Vector3.zero;}
  else{Vector3 v=rb.velocity;rb.velocity=new Vector3(0,v.y,0);rb.MovePosition(clipped);}}else p.transform.position=clipped;
 // The dodge also ends early when the player trails the eased target by more than .75 m, meaning
 // something blocked it.
 if(t>=1||Vector3.Distance(clipped,target)>.75f){dodging=false;
  // A blink bumps the serial again with the blink bit set, so arrival is a second event after
  // departure.
  ZNetView v=p.GetComponent<ZNetView>();if(blink&&v&&v.IsValid()&&v.IsOwner())v.GetZDO().Set(ZEvade,(++evadeSerial)*2+1);
  if(blink)ShadowSmoke(clipped+Vector3.up*.75f);}}
static void ShadowSmoke(Vector3 at)=>Smoke(at);
static void StartShadowTrail(Player p){
 // No trails are made on headless servers, beyond 8 live at once, or more than 45 m (squared 2025)
 // from the local player.
 if(Application.isBatchMode||!p||ShadowTrail.Live>=8)return;
 Player player=Player.m_localPlayer;
 if(player&&(player.transform.position-p.transform.position).sqrMagnitude>45*45)return;
 new GameObject("BR_DC_ShadowTrail"){transform={position=p.transform.position}}.AddComponent<ShadowTrail>().follow=p.transform;}
/// <summary>
/// The trail material is created once and shared. With neither shader found, the bolt gets no
/// trails.
/// </summary>
static void AddBoltTrail(GameObject g,int type){
 Shader shader=Shader.Find("Sprites/Default");
 if(!shader)shader=Shader.Find("Legacy Shaders/Particles/Additive");
 if(!shader)return;
 if(!trailMaterial)trailMaterial=new Material(shader);
 GameObject elementWake=new GameObject("BR element wake");elementWake.transform.SetParent(g.transform,false);
 TrailRenderer elementRenderer=elementWake.AddComponent<TrailRenderer>();elementRenderer.sharedMaterial=trailMaterial;elementRenderer.time=type==0?.09f:.18f;
 elementRenderer.startWidth=type==0?.027f:.065f;elementRenderer.endWidth=0;elementRenderer.startColor=ElementColors[type];
 Color alpha=ElementColors[type];alpha.a=0;elementRenderer.endColor=alpha;elementRenderer.minVertexDistance=.08f;
 elementRenderer.numCapVertices=2;elementRenderer.emitting=true;
 elementRenderer.widthCurve=new AnimationCurve(new Keyframe(0,.35f),new Keyframe(.12f,1),new Keyframe(.5f,.48f),new Keyframe(1,0));
 // These lines override the earlier width and time. Final values are .055 wide for .069 s for type
 // 0, and .106 for .113 s otherwise.
 elementRenderer.startWidth=type==0?.055f:.106f;elementRenderer.time=type==0?.069f:.113f;
 // A thin white trail fades out under the element-coloured one.
 GameObject silver=new GameObject("BR thin silver wake");silver.transform.SetParent(g.transform,false);
 TrailRenderer silverRenderer=silver.AddComponent<TrailRenderer>();silverRenderer.sharedMaterial=trailMaterial;silverRenderer.time=.046f;
 silverRenderer.startWidth=type==0?.018f:.032f;silverRenderer.endWidth=0;silverRenderer.startColor=Color.white;
 silverRenderer.endColor=alpha;silverRenderer.minVertexDistance=.055f;silverRenderer.emitting=true;
 g.AddComponent<FlightArt>().element=type;}
static void Smoke(Vector3 at){
 if(Application.isBatchMode)return;
 try{
  // The smoke texture and material are built once and cached for every later puff.
  if(!smokeMaterial){
   Shader shader=Shader.Find("Particles/Standard Unlit");
   if(!shader)shader=Shader.Find("Legacy Shaders/Particles/Alpha Blended");
   if(!shader)shader=Shader.Find("Sprites/Default");
   if(!shader)return;
   smokeMaterial=new Material(shader);
   Texture2D puff=new Texture2D(64,64,TextureFormat.RGBA32,false);
   Color[] pixels=new Color[4096];
   for(int y=0;y<64;y++)for(int x=0;x<64;x++){
    // dx and dy run from -1 to 1. Alpha is radial^0.8 scaled by noise between .5 and 1, so the
    // centre is near full strength and corners are transparent.
    float dx=(x-31.5f)/31.5f,dy=(y-31.5f)/31.5f;
    float radial=Mathf.Clamp01(1-Mathf.Sqrt(dx*dx+dy*dy));
    float noise=Mathf.PerlinNoise(x*.13f,y*.13f);
    pixels[y*64+x]=new Color(.055f,.05f,.06f,Mathf.Pow(radial,.8f)*(.5f+noise*.5f));
   }
   puff.SetPixels(pixels);puff.Apply();smokeMaterial.mainTexture=puff;
  }
  GameObject g=new GameObject("BR_DC_ShadowPortal"){transform={position=at}};
  // The new system may already be playing, and duration can only be set while stopped, so it is
  // stopped and cleared before configuring.
  ParticleSystem p=g.AddComponent<ParticleSystem>();p.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
  ParticleSystem.MainModule main=p.main;main.loop=false;main.duration=.22f;main.startLifetime=new ParticleSystem.MinMaxCurve(.4f,.85f);
  main.startSpeed=new ParticleSystem.MinMaxCurve(.8f,2.1f);main.startSize=new ParticleSystem.MinMaxCurve(.65f,1.5f);
  main.startColor=new Color(.09f,.09f,.10f,.92f);main.simulationSpace=ParticleSystemSimulationSpace.World;main.maxParticles=55;
  ParticleSystem.ShapeModule shape=p.shape;shape.shapeType=ParticleSystemShapeType.Sphere;shape.radius=.4f;
  // Emission is 0, so only the single Emit(40) burst appears. The object is destroyed at 1.1 s,
  // after the .85 s maximum particle lifetime.
  ParticleSystem.EmissionModule emission=p.emission;emission.rateOverTime=0;
  g.GetComponent<ParticleSystemRenderer>().sharedMaterial=smokeMaterial;
  p.Play();p.Emit(40);UnityEngine.Object.Destroy(g,1.1f);
 }catch(Exception e){if(Instance)Instance.Logger.LogWarning("[BR DC] smoke: "+e.Message);}}
/// <summary>
/// Tiers 0 to 4 hold 10 bolts per hand and higher tiers hold 15.
/// </summary>
static int Capacity(ItemDrop.ItemData d)=>Tier(d)<5?10:15;
/// <summary>
/// A null item gives 0, and a weapon name not in WeaponIds gives 1.
/// </summary>
static int Tier(ItemDrop.ItemData d){if(d==null||!d.m_dropPrefab)return 0;int i=Array.IndexOf(WeaponIds,d.m_dropPrefab.name);return i>=0?i:1;}
/// <summary>
/// A missing or unparsable per-hand value gives element 0. Parsed values are clamped into the
/// AmmoAssets range.
/// </summary>
static int Element(ItemDrop.ItemData d,int h){string s;int i;return d!=null&&d.m_customData.TryGetValue(ElementKeys[h],out s)&&int.TryParse(s,out i)?Mathf.Clamp(i,0,AmmoAssets.Length-1):0;}
static bool IsWeaponName(string name)=>name==Weapon||WeaponIds.Contains(name);
internal static object Get(object obj,string n){return obj==null?null:AccessTools.Field(obj.GetType(),n)?.GetValue(obj);}
/// <summary>
/// Returns false without writing when the field is missing or the value's type does not fit.
/// </summary>
internal static bool Set(object obj,string n,object val){FieldInfo f=obj==null?null:AccessTools.Field(obj.GetType(),n);if(f==null||(val!=null&&!f.FieldType.IsInstanceOfType(val)))return false;f.SetValue(obj,val);return true;}
/// <summary>
/// Searches the runtime type's declared methods and then each base type. The first
/// name-and-argument match wins, and null means no match or a void method.
/// </summary>
static object Call(object obj,string n,params object[] args){
 if(obj==null)return null;
 MethodInfo m=AccessTools.GetDeclaredMethods(obj.GetType()).FirstOrDefault(x=>Matches(x,n,args));
 for(Type t=obj.GetType().BaseType;m==null&&t!=null;t=t.BaseType)m=AccessTools.GetDeclaredMethods(t).FirstOrDefault(x=>Matches(x,n,args));
 return m?.Invoke(obj,args);
}
static bool Matches(MethodInfo m,string n,object[] a){
 if(m.Name!=n)return false;var p=m.GetParameters();
 // A null argument matches only reference-type parameters. Overloads are not ranked.
 return p.Length==a.Length&&p.Select((x,i)=>a[i]==null?!x.ParameterType.IsValueType:x.ParameterType.IsInstanceOfType(a[i])).All(x=>x);
}
/// <summary>
/// Two multiply-by-33 XOR chains run over the even and odd characters and are then combined. For
/// "abc", h1 takes a and c and h2 takes b, and the loop breaks at the final odd character.
/// </summary>
static int Hash(string s){int h1=5381,h2=5381;for(int i=0;i<s.Length;i+=2){h1=((h1<<5)+h1)^s[i];if(i==s.Length-1)break;h2=((h2<<5)+h2)^s[i+1];}return h1+h2*1566083941;}
void Awake(){Instance=this;harmony=new Harmony(Guid);try{
 Patch(typeof(ZNetScene),"Awake",null,nameof(SceneReady));Patch(typeof(ObjectDB),"Awake",null,nameof(DbReady));Patch(typeof(ObjectDB),"CopyOtherDB",null,nameof(DbReady));
 Patch(typeof(Player),"Awake",null,nameof(PlayerReady));
 bool input=Patch(typeof(Player),"PlayerAttackInput",nameof(AttackInput),null);
 bool visual=Patch(typeof(Humanoid),"SetupVisEquipment",null,nameof(VisualEquipment));
 MethodInfo nativeAttack=AccessTools.Method(typeof(Humanoid),"StartAttack",new[]{typeof(Character),typeof(bool)});
 if(nativeAttack!=null&&nativeAttack.ReturnType==typeof(bool))harmony.Patch(nativeAttack,prefix:new HarmonyMethod(typeof(Plugin),nameof(BlockNativeAttack)));
 // The weapon works only if the attack-input and visual hooks installed and StartAttack returns
 // bool. The remaining hooks are optional.
 operational=input&&visual&&nativeAttack!=null&&nativeAttack.ReturnType==typeof(bool);
  MethodInfo nativeDodge=AccessTools.Method(typeof(Player),"Dodge");
  if(nativeDodge!=null)harmony.Patch(nativeDodge,prefix:new HarmonyMethod(typeof(Plugin),nameof(SkipNativeDodge)));
  Patch(typeof(Player),"Update",null,nameof(PlayerPostUpdate));
 RegisterImpactHook();
 InstallDodgeImmunity();
  // This hook has its own try block, so its failure cannot reach the outer catch that disables the
  // weapon.
  try{MethodInfo gb=AccessTools.Method(typeof(ZInput),"GetButtonDown",new[]{typeof(string)});
   if(gb!=null&&gb.ReturnType==typeof(bool))harmony.Patch(gb,prefix:new HarmonyMethod(typeof(Plugin),nameof(AutoRunPrefix)));}
  catch(Exception e){Logger.LogWarning("[BR DC] Optional Q autorun hook: "+e.Message);}
 if(!operational)Logger.LogError("[BR DC] Required input/visual API missing; weapon disabled.");
 else Logger.LogInfo("[BR DC] 0.4.3 RELICS / 10 or 15 per hand / native ZDO projectiles / owner-authoritative prototype");
}catch(Exception e){Logger.LogError(e);operational=false;}}
/// <summary>
/// Prefix and postfix names refer to static Plugin methods. A missing target logs a warning and
/// returns false without patching.
/// </summary>
bool Patch(Type t,string n,string pre,string post){MethodInfo method=AccessTools.Method(t,n);
 if(method==null){Logger.LogWarning("[BR DC] Missing hook "+t.Name+"."+n);return false;}
 harmony.Patch(method,pre==null?null:new HarmonyMethod(typeof(Plugin),pre),post==null?null:new HarmonyMethod(typeof(Plugin),post));return true;}
static void SceneReady(ZNetScene __instance){if(Instance)Instance.RegisterScene(__instance);}
static void DbReady(ObjectDB __instance){if(Instance)Instance.RegisterDb(__instance);}
/// <summary>
/// Each player gets one DualPose component, and none are added on headless servers.
/// </summary>
static void PlayerReady(Player __instance){if(__instance&&!Application.isBatchMode&&!__instance.GetComponent<DualPose>())__instance.gameObject.AddComponent<DualPose>();}
internal static ItemDrop.ItemData Held(Player p){return p?Call(p,"GetCurrentWeapon") as ItemDrop.ItemData:null;}
internal static bool IsPair(ItemDrop.ItemData d){return d!=null&&d.m_dropPrefab&&IsWeaponName(d.m_dropPrefab.name);}
/// <summary>
/// Returning true always lets the game's attack input run.
/// </summary>
static bool AttackInput(Player __instance){return true;}
/// <summary>
/// The game's dodge is skipped only for the local player holding the pair with Block pressed while
/// the weapon is operational.
/// </summary>
static bool SkipNativeDodge(Player __instance){return !Instance||!Instance.operational||__instance!=Player.m_localPlayer||!IsPair(Held(__instance))||!ZInput.GetButton("Block");}
}}
