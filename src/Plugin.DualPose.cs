/*
 * Poses a character's chest and both arms every frame after animation, then undoes those edits at
 * the start of the next frame if nothing else has changed the bones since. Other clients learn
 * what happened through integer counters on the character's ZDO. ApplyPose compares each counter
 * with the last value it saw, and a change triggers recoil springs, dodge rolls, sounds, muzzle
 * effects or a charge aura. For the local player, the pose mode comes from the plugin instance
 * instead. Motion tilts the chest, PoseArm solves a two-bone reach for each arm, and
 * Muzzle/TryMuzzle find the weapon model, while RelicGlow pulses emission on themed weapons and
 * draws ribbon strips when the camera is near.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
namespace EvreRia.DualCrossbows {
public sealed partial class Plugin : BaseUnityPlugin {
 internal sealed partial class DualPose : MonoBehaviour {float rollAt=-10,rightAt=-10,leftAt=-10;
  /// <summary>
  /// Keeps one arm bone's rotation from before posing and from after it. Restore resets the bone
  /// only if its rotation is still within 0.08 degrees of what posing left, so an animation that
  /// has since written the bone is kept. The bone is then cleared so each capture restores at most
  /// once.
  /// </summary>
  struct Layer {Transform bone; Quaternion original,result;
   internal void Begin(Transform b) {bone=b;if(b) original=b.localRotation;}
   internal void End() {if(bone)result=bone.localRotation;}
   internal void Restore() {if(bone && Quaternion.Angle(result,bone.localRotation)<0.08f)bone.localRotation=original;bone=null;}
  } Layer[] arms=new Layer[4];
  /// <summary>
  /// A pose needs all six arm bones, so found stays false until every one is located. The chest is
  /// optional and only gates the twist in Motion.
  /// </summary>
  void Resolve() {var a=GetComponentInChildren<Animator>();chest=Bone(a,HumanBodyBones.Chest,"Spine2","Chest","spine.002");ru=Bone(a,HumanBodyBones.RightUpperArm,"RightArm","RightUpperArm","upper_arm.R","upperarm_r");rl=Bone(a,HumanBodyBones.RightLowerArm,"RightForeArm","RightLowerArm","forearm.R","lowerarm_r");rh=Bone(a,HumanBodyBones.RightHand,"RightHand","hand.R","hand_r");lu=Bone(a,HumanBodyBones.LeftUpperArm,"LeftArm","LeftUpperArm","upper_arm.L","upperarm_l");ll=Bone(a,HumanBodyBones.LeftLowerArm,"LeftForeArm","LeftLowerArm","forearm.L","lowerarm_l");lh=Bone(a,HumanBodyBones.LeftHand,"LeftHand","hand.L","hand_l");found=ru&&rl&&rh&&lu&&ll&&lh;}
  /// <summary>
  /// Works like Layer.Restore but with a 0.05 degree tolerance. Without this step, the world-space
  /// twist in Motion would compound every frame on a chest the animator does not rewrite.
  /// </summary>
  void RestoreChest() {if(twisted && chest && Quaternion.Angle(chest.localRotation,applied)<0.05f)chest.localRotation=original;twisted=false;}
  /// <summary>
  /// Update runs before Unity evaluates animation, so the bones go back to their pre-pose rotations
  /// before the Animator and LateUpdate act on them again.
  /// </summary>
  void Update() {RestoreChest();for(int i=0;i<4;i++)arms[i].Restore();}
  /// <summary>
  /// End runs in finally, so the after-rotation is recorded even when ApplyPose returns early.
  /// </summary>
  void LateUpdate() {arms[0].Begin(ru);arms[1].Begin(rl);arms[2].Begin(lu);arms[3].Begin(ll);try{ApplyPose();}finally{for(int i=0;i<4;i++)arms[i].End();}}
  /// <summary>
  /// Calling Update undoes any edits still in place; the reset stamps keep a later enable from
  /// replaying stale kicks or rolls.
  /// </summary>
  void OnDisable() {Update();filtered=Vector3.zero;synced=false;rollAt=leftAt=rightAt=-10;run=raise=0;if(aura)Destroy(aura.gameObject);}
  /// <summary>
  /// Recoil curve: a smooth rise from 0 to 1 over 0.041 s, then a cosine decaying as exp(-16t), and
  /// 0 after 0.28 s. At an age of 0.1 s, t is 0.059, giving 0.389 × -0.140 ≈ -0.054, a slight
  /// overshoot.
  /// </summary>
  static float Spring(float stamp) {float age=Time.time-stamp;if(age<0||age>.28f)return 0;if(age>=.041f)return Mathf.Exp(-16*(age-.041f))*Mathf.Cos(29*(age-.041f));return Mathf.SmoothStep(0,1,age/.041f);}
  /// <summary>
  /// run is horizontal speed relative to 5.2 units/s, counted only in mode 0 and eased at 7 per
  /// second. pace turns distance walked into a stride phase. The dodge lasts 0.29 s for side 2 and
  /// 0.46 s otherwise, and roll = sin(pi·smoothstep) peaks at 1 halfway through: side 1 at 0.23 s
  /// gives amount 0.5 and roll 1. The chest twist is applied in world space, and the result is
  /// stored in applied for RestoreChest.
  /// </summary>
  void Motion(int mode,bool aiming,Vector3 body) {float dt=Mathf.Max(.001f,Time.deltaTime);Vector3 delta=Vector3.ProjectOnPlane(p.transform.position-previous,Vector3.up);previous=p.transform.position;run=Mathf.MoveTowards(run,mode==0?Mathf.Clamp01(delta.magnitude/(dt*5.2f)):0,dt*7);pace+=Mathf.Min(delta.magnitude,.2f)*2.65f;raise=Mathf.MoveTowards(raise,aiming?1:0,dt*8);float amount=Mathf.Clamp01((Time.time-rollAt)/(dodgeSide==2?.29f:.46f));roll=Mathf.Sin(Mathf.PI*Mathf.SmoothStep(0,1,amount));lean=dodgeSide==2?0:dodgeSide*roll;if(!chest)return;original=chest.localRotation;var twist=Quaternion.AngleAxis((dodgeSide==2?-14:24)*roll+run*6-3*(rightKick+leftKick),p.transform.right)*Quaternion.AngleAxis(lean*27+5*(leftKick-rightKick),Vector3.up)*Quaternion.AngleAxis(-lean*23+run*3*Mathf.Sin(pace),body);chest.rotation=twist*chest.rotation;applied=chest.localRotation;twisted=true;}
  /// <summary>
  /// Looks for an active child named BR_DC_Arsenal. The hand bones cache the result, which is
  /// reused only while it is still active and under that hand; any other transform is searched on
  /// every call.
  /// </summary>
  Transform WeaponVisual(Transform hand) {if(!hand)return null;var cached=hand==rh?rightModel:hand==lh?leftModel:null;if(cached && cached.gameObject.activeInHierarchy && cached.IsChildOf(hand))return cached;var found=hand.GetComponentsInChildren<Transform>(false).FirstOrDefault(t=>t.name=="BR_DC_Arsenal");if(hand==rh)rightModel=found;else if(hand==lh)leftModel=found;return found;}
  /// <summary>
  /// hand 0 is the right hand and 1 the left. When no model sits under the bone, it falls back to
  /// the item instance in the equipment fields and searches that instead.
  /// </summary>
  internal Transform Muzzle(int hand) {if(!found)Resolve();var visual=WeaponVisual(hand==0?rh:lh);if(visual && visual.gameObject.activeInHierarchy)return visual;object instance=Get(Get(p,"m_visEquipment")as VisEquipment,hand==0?"m_rightItemInstance":"m_leftItemInstance");var go=instance as GameObject;var tr=instance as Transform;if(go)tr=go.transform;return WeaponVisual(tr);}
  /// <summary>
  /// Gives the muzzle point as the mesh's front (max z, center y), scaled by lossyScale and turned
  /// to face the target rather than along the model's own axis. It returns false without a visible
  /// mesh, for a target closer than 0.1 units, or while poseBlend is below 0.72, unless retreat is
  /// set.
  /// </summary>
  internal bool TryMuzzle(int hand,Vector3 target,out Vector3 point,bool retreat=false) {point=Vector3.zero;var visual=Muzzle(hand);if(!visual || !visual.gameObject.activeInHierarchy)return false;var filter=visual.GetComponent<MeshFilter>();if(!filter || !filter.sharedMesh)return false;var box=filter.sharedMesh.bounds;var direction=target-visual.position;if(direction.sqrMagnitude<.01f)return false;direction.Normalize();if(!retreat && poseBlend<.72f)return false;point=visual.position+Quaternion.LookRotation(direction,Vector3.up)*Vector3.Scale(visual.lossyScale,new Vector3(0,box.center.y,box.max.z));return true;}
  void GripVisual(Transform hand,Vector3 dir) {var visual=WeaponVisual(hand);if(visual && dir.sqrMagnitude>.001f)visual.rotation=Quaternion.LookRotation(dir,Vector3.up);}
  void PoseArm(Transform upper,Transform lower,Transform hand,Vector3 dir,Vector3 body,Vector3 side,float kick,int mode,bool reload,float blend,float reloadProgress) {
   // Targets are built as multiples of reach (upper plus lower length) from the shoulder, so they
   // fit any rig size; near-zero bone lengths abort the pose.
   Vector3 a=upper.position,b=lower.position,c=hand.position;float upperLength=Vector3.Distance(a,b),lowerLength=Vector3.Distance(b,c);if(upperLength<.01f||lowerLength<.01f)return;float reach=upperLength+lowerLength;
   bool moving=mode==(int)PoseMode.Idle||mode==(int)PoseMode.LatchedIdle||mode==(int)PoseMode.Dodge;
   Vector3 gripTarget;
   if(moving) {
    // side is ±player right, so facing is +1 for the right arm and -1 for the left, and the two
    // arms swing in opposite phase with the stride.
    float facing=Vector3.Dot(side,p.transform.right),stride=Mathf.Sin(pace)*facing*run;
    float sway=.018f*Mathf.Sin(Time.time*2.6f+facing*.25f);
    var forward=body*(.48f+stride*.16f-run*.09f)+side*.18f+Vector3.up*(-.41f+sway-.12f*run);
    // The dodge pose is blended in by roll: side 2 pushes the arms forward and up, while the other
    // sides pull them back and low, leaning with the dodge.
    var back=dodgeSide==2?body*.72f+side*.16f-Vector3.up*.11f:body*(.23f+.21f*facing*lean)+side*.42f-Vector3.up*.43f;
    gripTarget=a+reach*Vector3.Lerp(forward,back,roll);
    dir=(body+side*(.13f+.27f*roll)+Vector3.up*(-.34f+sway+stride*.11f+(dodgeSide==2?.42f:-.21f)*roll)).normalized;
   } else if(reload) {
    // lift is 0 at the start and end of the reload and 1 at its midpoint.
    float lift=Mathf.Sin(Mathf.Clamp01(reloadProgress)*Mathf.PI);
    gripTarget=a+body*reach*(.48f-.24f*lift)-Vector3.up*reach*(.12f+.16f*lift)-side*reach*.12f;
    dir=(body+Vector3.up*(.15f+.62f*lift)).normalized;
   } else if(mode==(int)PoseMode.ReloadRight || mode==(int)PoseMode.ReloadLeft) {
    float lift=Mathf.Sin(Mathf.Clamp01(reloadProgress)*Mathf.PI);
    gripTarget=a+body*reach*(.40f+.08f*lift)-Vector3.up*reach*.16f+side*reach*.33f;
    dir=(body+Vector3.up*.2f).normalized;
   } else {
    // Aim grip sits at 0.89 of reach along the aim; a full kick of 1 pulls it back to 0.735 and
    // out by 0.05 of reach.
    gripTarget=a+dir*reach*(.89f-kick*.155f)+side*reach*(.045f+kick*.05f)-Vector3.up*reach*.035f;
    dir=(dir+Vector3.up*kick*.065f).normalized;
   }
   // The grip distance is clamped so the triangle can be solved and the arm never locks straight.
   // With lengths 0.3 and 0.25, the range is 0.055 to 0.538.
   Vector3 grip=gripTarget-a;float distance=Mathf.Clamp(grip.magnitude,Mathf.Abs(upperLength-lowerLength)+.005f,reach-.012f);Vector3 axis=grip.normalized;bool rightArm=upper==ru;
   Vector3 pole=Vector3.ProjectOnPlane(rightArm?poleR:poleL,axis);
   // The elbow should point down and slightly outward. If that is nearly parallel to the reach
   // axis, the previous pole or the sideways direction is used instead.
   Vector3 desiredPole=Vector3.ProjectOnPlane(Vector3.down+side*.3f-body*.1f,axis);if(desiredPole.sqrMagnitude<.045f)desiredPole=pole.sqrMagnitude>.01f?pole:Vector3.ProjectOnPlane(side,axis);desiredPole.Normalize();
   // The pole turns from last frame's value at 10 rad/s. A near-opposite target (dot below -0.85)
   // is swapped for sideways, so the elbow swings around rather than flipping through the arm.
   if(pole.sqrMagnitude>.01f){pole.Normalize();if(Vector3.Dot(pole,desiredPole)<-.85f)desiredPole=Vector3.ProjectOnPlane(side,axis).normalized;desiredPole=Vector3.RotateTowards(pole,desiredPole,10*Time.deltaTime,0).normalized;}if(rightArm)poleR=desiredPole;else poleL=desiredPole;
   // Law of cosines: c1 is the elbow's distance along the shoulder-to-grip axis, and height its
   // offset from that axis. With lengths 0.3 and 0.25 and d = 0.4, c1 ≈ 0.234 and height ≈ 0.187.
   float c1=(upperLength*upperLength-lowerLength*lowerLength+distance*distance)/(2f*distance),height=Mathf.Sqrt(Mathf.Max(0,upperLength*upperLength-c1*c1));
   Vector3 elbow=a+axis*c1+desiredPole*height,achievedGrip=a+axis*distance;
   // Turning the upper bone moves the lower arm and hand, so the forearm direction is measured
   // again from their new positions.
   upper.rotation=Quaternion.Slerp(upper.rotation,Quaternion.FromToRotation(b-a,elbow-a)*upper.rotation,blend);
   var currentLower=hand.position-lower.position;var wantedLower=achievedGrip-lower.position;if(currentLower.sqrMagnitude>.0001f && wantedLower.sqrMagnitude>.0001f)lower.rotation=Quaternion.Slerp(lower.rotation,Quaternion.FromToRotation(currentLower,wantedLower)*lower.rotation,blend);
   if(moving || reload)GripVisual(hand,dir);
   // While moving, the weapon also rolls outward by 8 degrees, plus up to 26 more at the dodge
   // peak, with the sign set by the arm's side.
   var visual=WeaponVisual(hand);if(visual && moving)visual.rotation*=Quaternion.AngleAxis(Vector3.Dot(side,p.transform.right)*(8+roll*26),Vector3.forward);
  }
  void OnDestroy() {if(aura)Destroy(aura.gameObject);}
  void ApplyPose() {
   if(!p || !view || !view.IsValid()){if(aura)Destroy(aura.gameObject);return;}
   // Once the active flag reads 0, all pose state is cleared and no bones are touched.
   var z=view.GetZDO();if(z==null || z.GetInt(ZActive,0)==0){filtered=poleR=poleL=Vector3.zero;synced=false;poseBlend=0;raise=run=0;rollAt=leftAt=rightAt=-10;if(aura)Destroy(aura.gameObject);return;}
   // A failed bone lookup is retried at most every 2 s of unscaled time.
   if(!found && Time.unscaledTime>=nextProbe){nextProbe=Time.unscaledTime+2;Resolve();}if(!found)return;
   // The first sync copies the current counters, so values already on the ZDO do not replay
   // effects.
   if(!synced){synced=true;previous=p.transform.position;lastShot=z.GetInt(ZShot,0);lastEvade=z.GetInt(ZEvade,0);lastReload=z.GetInt(ZReload,0);lastLatch=z.GetInt("br.dc.latch",0);}
   int evade=z.GetInt(ZEvade,0);
   // An even evade value always starts a roll and a shadow trail. An odd value restarts the roll
   // only after 0.24 s, and shows smoke for remote players only.
   if(evade!=lastEvade){if(evade!=0 && ((evade&1)==0 ||
     Time.time-rollAt>.24f)) {rollAt=Time.time;dodgeSide=z.GetInt("BR_DC_EvadeSide37",0);}if(evade!=0 && ((evade&1)==1) && p!=Player.m_localPlayer)ShadowSmoke(p.transform.position+Vector3.up*.75f);if(evade!=0 && ((evade&1)==0))StartShadowTrail(p);lastEvade=evade;}
   int latch=z.GetInt("br.dc.latch",0);
   if(latch!=lastLatch) {
    lastLatch=latch;if(p!=Player.m_localPlayer)PlaySound(p.transform.position+Vector3.up,9);
   }
   int reload=z.GetInt(ZReload,0);
   // visualReloadAt is the reload start for players whose timer is not local.
   if(reload!=lastReload){lastReload=reload;visualReloadAt=Time.time;if(reload!=0 && p!=Player.m_localPlayer)PlaySound(p.transform.position+Vector3.up,8);}
   int volley=z.GetInt("br.dc.volley",0);
   // The first volley value seen is only recorded, not played.
   if(!volleySet){volleySet=true;lastVolley=volley;}
   if(volley!=lastVolley) {
    lastVolley=volley;rightAt=leftAt=Time.time;
    if(p!=Player.m_localPlayer) {
     for(int i=0;i<2;i++) {var m=Muzzle(i);if(m)NormalShotVisual(m.position+m.forward*.4f,m.forward);}
    }
   }
   int shot=z.GetInt(ZShot,0);
   // Shot parity picks the hand (even is right, odd is left). The effect starts at the mesh's
   // front in model space, or at chest height without a model.
   if(shot!=lastShot){if(shot!=0 && p!=Player.m_localPlayer){Transform m=Muzzle(shot&1);if(m){var filter=m.GetComponent<MeshFilter>();Vector3 point=m.position;if(filter && filter.sharedMesh){var box=filter.sharedMesh.bounds;point=m.TransformPoint(new Vector3(0,box.center.y,box.max.z));}NormalShotVisual(point,m.forward);}else NormalShotVisual(p.transform.position+Vector3.up*1.3f,p.transform.forward);}if(shot!=0){if((shot&1)==0)rightAt=Time.time;else leftAt=Time.time;}lastShot=shot;}
   rightKick=Spring(rightAt);leftKick=Spring(leftAt);
   int modeValue=z.GetInt(ZPose,0);
   // For the local player, the mode comes from live plugin state, in priority order, rather than
   // from the ZDO.
   if(p==Player.m_localPlayer && Instance) {
    if(Instance.barrageRemaining>0)modeValue=(int)PoseMode.Charge;
    else if(Time.time<Instance.windReleaseUntil)modeValue=(int)PoseMode.Release;
    else if(Instance.dodging)modeValue=(int)PoseMode.Dodge;
    else if(Instance.reloadHand>=0)modeValue=(int)PoseMode.ReloadRight+Instance.reloadHand;
    else if(Instance.aimRequested || !Busy(p,false) && ZInput.GetButton("Block"))modeValue=(int)PoseMode.Aim;
    else modeValue=(int)PoseMode.Idle;
   }
   int charge=z.GetInt(ZCharge,0);
   // The sound plays only when the stage changes; the aura exists only while the stage is above 0
   // and follows both hands.
   if(charge!=lastCharge) {if(charge>0)PlayChargeSound(p.transform.position,charge);lastCharge=charge;}
   if(charge>0) {
    if(!aura) {var go=new GameObject("BR_DC_ChargeAura");aura=go.AddComponent<ChargeAura>();aura.follow=p.transform;aura.left=lh;aura.right=rh;}
    aura.stage=charge;
   } else if(aura)Destroy(aura.gameObject);
   // A wind change sets full kick for this frame; Spring recomputes both kicks the next frame.
   int wind=z.GetInt(ZWind,0);if(wind!=lastWind){if(wind!=0){rightKick=leftKick=1;PlaySound(p.transform.position,4);}lastWind=wind;}
   PoseMode mode=(PoseMode)modeValue;
   bool mirrored=mode==PoseMode.Aim ||
    mode==PoseMode.Charge || mode==PoseMode.Release;
   bool nativeReady=Instance && Instance.nativeDualReady &&
    (mode==PoseMode.Idle || mode==PoseMode.LatchedIdle || mode==PoseMode.Dodge);
   var referenceAim=p.transform.forward;
   Vector3 rawTarget;
   // Outside aiming modes the arms follow body forward; a near-zero aim falls back to it as well.
   if(!mirrored)rawTarget=referenceAim;
   else if(p==Player.m_localPlayer) {
    var origin=AimAnchor(p);rawTarget=(AimTarget(p)-origin).normalized;
   } else rawTarget=RemoteAim(p,z);
   if(rawTarget.sqrMagnitude<.01f)rawTarget=referenceAim;
   if(mirrored) {
    // Remote range is sent in tenths of a unit, so the default 800 means 80 units.
    float range=p==Player.m_localPlayer?Vector3.Distance(AimAnchor(p),AimTarget(p)):z.GetInt(ZAimRange,800)*.1f;
    // Targets within 1.25 units use the camera aim, moving fully to the target aim at 2.55 units.
    if(p==Player.m_localPlayer)rawTarget=Vector3.Slerp(CameraAim(p),rawTarget,Mathf.SmoothStep(0,1,(range-1.25f)/1.3f));
    // Smoothing that does not depend on frame rate: locally at 60 fps, rate = 1 - e^-0.6 ≈ 0.45.
    float rate=1-Mathf.Exp(-(p==Player.m_localPlayer?36:18)*Time.deltaTime);
    float targetFocus=1/Mathf.Max(2,range);
    // The filter snaps rather than slerps when it is empty or the aim jumps by more than about 63
    // degrees (dot below 0.45).
    if(filtered.sqrMagnitude<.1f || Vector3.Dot(filtered,rawTarget)<.45f) {filtered=rawTarget;focus=targetFocus;}
    filtered=Vector3.Slerp(filtered,rawTarget,rate);rawTarget=filtered.normalized;
    focus=Mathf.Lerp(focus,targetFocus,rate);
   } else filtered=Vector3.zero;
   Motion(modeValue,mirrored,referenceAim);
   float reloadProgress=Mathf.Clamp01((Time.time-(p==Player.m_localPlayer && Instance?Instance.reloadStarted:visualReloadAt))/ReloadSeconds);
   // Reload modes skip IK: the reloading arm dips by up to 12 and 7 degrees, and both weapons tilt
   // slightly upward.
   if(modeValue==(int)PoseMode.ReloadRight || modeValue==(int)PoseMode.ReloadLeft) {
    poseBlend=0;
    float phase=Mathf.Sin(reloadProgress*Mathf.PI);
    var shooter=modeValue==(int)PoseMode.ReloadRight?ru:lu;
    var shooterLower=modeValue==(int)PoseMode.ReloadRight?rl:ll;
    if(shooter)shooter.rotation=Quaternion.AngleAxis(-12*phase,p.transform.right)*shooter.rotation;
    if(shooterLower)shooterLower.rotation=Quaternion.AngleAxis(7*phase,p.transform.right)*shooterLower.rotation;
    Vector3 grip=(referenceAim+Vector3.up*.16f).normalized;GripVisual(rh,grip);GripVisual(lh,grip);
    return;
   }
   // Pose strength moves at 9 per second toward 0.54–1 while aiming (by raise), or toward 0.87/0.9
   // rising to 0.96 at the dodge peak.
   poseBlend=Mathf.MoveTowards(poseBlend,mirrored?Mathf.Lerp(.54f,1f,raise):Mathf.Lerp(nativeReady?.87f:.9f,.96f,roll),Time.deltaTime*9);
   PoseArm(ru,rl,rh,rawTarget,referenceAim,p.transform.right,rightKick,modeValue,modeValue==(int)PoseMode.ReloadRight,poseBlend,reloadProgress);
   PoseArm(lu,ll,lh,rawTarget,referenceAim,-p.transform.right,leftKick,modeValue,modeValue==(int)PoseMode.ReloadLeft,poseBlend,reloadProgress);
   // 1/focus is the smoothed range, never below 2, so both weapons converge on one point along the
   // aim, each lifted slightly by a kick.
   if(mirrored) {Vector3 target=AimAnchor(p)+rawTarget/Mathf.Max(.001f,focus);Transform rightMuzzle=Muzzle(0),leftMuzzle=Muzzle(1);if(rightMuzzle)rightMuzzle.rotation=Quaternion.LookRotation((target-rightMuzzle.position).normalized+Vector3.up*rightKick*.04f,Vector3.up);if(leftMuzzle)leftMuzzle.rotation=Quaternion.LookRotation((target-leftMuzzle.position).normalized+Vector3.up*leftKick*.04f,Vector3.up);}
  }
 }
 /// <summary>
 /// The theme picks k (4, 5, 7 or 9), which is both the ElementColors index and the effect shape.
 /// Updates run about 15 times a second, and only while the renderer is visible.
 /// </summary>
 internal sealed class RelicGlow : MonoBehaviour {public string theme;WindStrips strips;MeshRenderer r;MaterialPropertyBlock b;float next;int k;void Start(){r=GetComponent<MeshRenderer>();b=new MaterialPropertyBlock();k=theme=="arcana"?4:theme=="molten"?5:theme=="polar"?7:9;}void Update() {if(!r||!r.isVisible||Time.time<next)return;next=Time.time+.066f;float t=Time.time;
   // Emission swings ±0.62 around 1.65 at a speed set by the theme; theme 5 adds a fast
   // flicker.
   float emission=1.65f+.62f*Mathf.Sin(t*(k==4?2.5f:k==5?6:1.75f));
   if(k==5)emission+=.32f*Mathf.Sin(21*t);
   r.GetPropertyBlock(b);b.SetColor("_EmissionColor",Color.white*emission);r.SetPropertyBlock(b);
   // Beyond 15 units (225 squared) or without a camera, an empty Begin/End pass is run. The strips
   // are created only once the camera is near.
   var camera=Camera.main;if(!camera || (camera.transform.position-transform.position).sqrMagnitude>225){if(strips!=null){strips.Begin();strips.End();}return;}if(strips==null)strips=new WindStrips(transform,"BR cut air","wind_ribbon");
   Vector3 center=transform.TransformPoint(new Vector3(0,.081f,.132f));Vector3 right=transform.right,up=transform.up,forward=transform.forward;
   // Three strips are spaced 2.0944 rad (a third of a turn) apart; low cycles 0 to 1, offset by
   // thirds.
   strips.Begin();strips.tint=ElementColors[k];for(int i=0;i<3;i++){float phase=i*2.0944f+t*2,low=Mathf.Repeat(t*.86f+i/3f,1);
    if(k==4)strips.Coil(center,right,forward,up,phase,1.56f,.072f,.072f,.014f,.012f,.94f,i);
    if(k==5){Vector3 at=center+forward*(i*.09f);strips.Sweep(at,at+up*.036f+right*.02f,at+up*.07f-right*.024f,at+up*(.083f+.03f*Mathf.Sin(13*t+i)),.033f,.74f,i);}
    // The polar strips drip downward and fade as low grows.
    if(k==7){Vector3 d=center+right*(i-1)*.142f+forward*.11f-up*(.016f+low*.098f);strips.Sweep(d,d-up*.011f,d-up*.02f,d-up*.028f,.014f,1-low,i);}
    if(k==9)strips.Coil(center+forward*.078f,right,up,forward,phase,3,.046f,.04f,.28f,.012f,.68f,i);}
   // Disposes the ribbon strips when the component is destroyed.
   strips.End();}void OnDestroy(){strips?.Dispose();}}
 sealed partial class Bloom : MonoBehaviour {public int k;public Vector3 forward;internal static int live;WindStrips lines,fog;float age,next;}
}
}
