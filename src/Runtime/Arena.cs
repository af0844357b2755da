/*
 * Builds copies of native game locations as inert arena scenery. ArenaGeometry loads a zone
 * location's prefab and wraps its release in a release-once lease. It clones one of three
 * interiors, or the Fader walls on terrain, deletes characters and all non-visual scripts, freezes
 * rigidbodies and positions the copy by its mesh bounds. An ArenaAssetLease on the holder releases
 * the source when the holder is destroyed. FloorSamples and Contains then answer spawn and
 * boundary questions against those bounds or a terrain disc, and ArenaBiomeServices adds
 * stage-specific props under the arena root.
 */
using System;using System.Collections;using System.Collections.Generic;using System.Linq;using System.Reflection;using HarmonyLib;using Jotunn.Managers;using UnityEngine;
namespace DreadRifts.Runtime
{
    /// <summary>
    /// Parented under the arena root, so destroying the geometry also destroys the campfire and
    /// wisps; Update only animates wisps.
    /// </summary>
    internal sealed class ArenaBiomeServices : MonoBehaviour
    {
        Vector3[] anchors;Transform[] wispModels;
        public GameObject Campfire{get;private set;}public Demister[] Wisps{get;private set;}=new Demister[0];
        /// <summary>
        /// Stages 3 and 7 get a campfire and stage 5 gets wisps; any other stage gets an empty host
        /// whose Wisps array stays at length zero. GroundOrigin is only set for terrain walls, so
        /// other geometry passes the zero vector.
        /// </summary>
        public static ArenaBiomeServices Create(ArenaGeometry geometry,int stage,Vector3 firePosition)
        {var host=new GameObject("DreadRifts biome services");host.transform.SetParent(geometry.Root.transform, false);var services=host.AddComponent<ArenaBiomeServices>();if(stage==3||stage==7)services.CreateCampfire(firePosition);if(stage==5)services.CreateWisps(geometry.GroundOrigin);return services;}
        /// <summary>
        /// The clone goes under an inactive holder so its scripts do not wake before the caller
        /// strips them and reactivates the holder.
        /// </summary>
        static GameObject CopyInactive(string native,Vector3 position,Transform parent)
        {
            var source=PrefabManager.Instance.GetPrefab(native);if(!source)throw new InvalidOperationException("Required native biome asset is missing: "+native);
            var holder=new GameObject("DreadRifts "+native);holder.SetActive(false);holder.transform.SetParent(parent, false);return UnityEngine.Object.Instantiate(source,position,Quaternion.identity,holder.transform);
        }
        void CreateCampfire(Vector3 position)
        {
            var fire=CopyInactive("fire_pit",position,transform);var fireplace=fire.GetComponent<Fireplace>();if(!fireplace)throw new InvalidOperationException("The native campfire no longer exposes its fire visuals.");
            // Forces the lit, full, high-detail look and hides the base marker, since the fuel
            // logic that normally switches these is removed below.
            SetActive(fireplace.m_enabledObject,true);SetActive(fireplace.m_enabledObjectHigh,true);SetActive(fireplace.m_enabledObjectLow,false);SetActive(fireplace.m_fullObject,true);SetActive(fireplace.m_halfObject,false);SetActive(fireplace.m_emptyObject,false);SetActive(fireplace.m_playerBaseObject,false);
            // Heat areas become heat, fire and cozy zones with no status effect and players only;
            // every other EffectArea loses its collider and component.
            int heatAreas=0;foreach(var area in fire.GetComponentsInChildren<EffectArea>(true)){bool heat=(area.m_type&EffectArea.Type.Heat)!=0;if(heat){area.m_type=EffectArea.Type.Heat|EffectArea.Type.Fire|EffectArea.Type.WarmCozyArea;area.m_statusEffect="";area.m_playerOnly=true;area.gameObject.SetActive(true);heatAreas++;}else{var c=area.GetComponent<Collider>();if(c)c.enabled=false;UnityEngine.Object.DestroyImmediate(area);}}
            if(heatAreas==0)throw new InvalidOperationException("The native campfire heat trigger is missing.");
            // Only EffectArea and the three appearance scripts survive, so the Fireplace behaviour
            // itself is gone.
            foreach(var script in fire.GetComponentsInChildren<MonoBehaviour>(true).Reverse())if(!(script is EffectArea)&&!Appearance(script))UnityEngine.Object.DestroyImmediate(script);
            foreach(var body in fire.GetComponentsInChildren<Rigidbody>(true)){body.isKinematic=true;body.useGravity=false;}
            // Activating the holder last is what finally runs the remaining scripts on the
            // prepared copy.
            Campfire=fire;fire.SetActive(true);fire.transform.parent.gameObject.SetActive(true);
        }
        void CreateWisps(Vector3 origin)
        {
            // Five anchors: the origin plus 17 units east, west, north and south.
            anchors=new[]{origin,origin+Vector3.right*17f,origin+Vector3.left*17f,origin+Vector3.forward*17f,origin+Vector3.back*17f};Wisps=new Demister[anchors.Length];wispModels=new Transform[anchors.Length];
            for(int i=0;i<anchors.Length;i++){
                // Spawned 3.2 above the anchor, the same base height Update orbits around.
                var wisp=CopyInactive("demister_ball",anchors[i]+Vector3.up*3.2f,transform);var demister=wisp.GetComponentInChildren<Demister>(true);if(!demister)throw new InvalidOperationException("The native wisplight mist-clearing component is missing.");
                var force=demister.GetComponent<ParticleSystemForceField>();if(!force)throw new InvalidOperationException("The native wisplight force field is missing.");
                // A zero delay and a 20-unit reach make the mist-clearing force field active and
                // wide as soon as the wisp wakes.
                demister.m_disableForcefieldDelay=0f;force.endRange=20f;force.enabled=true;
                foreach(var script in wisp.GetComponentsInChildren<MonoBehaviour>(true).Reverse())if(!(script is Demister)&&!Appearance(script))UnityEngine.Object.DestroyImmediate(script);
                // Colliders off and bodies kinematic, so the wisps are purely visual and never
                // block or fall.
                foreach(var c in wisp.GetComponentsInChildren<Collider>(true))c.enabled=false;foreach(var b in wisp.GetComponentsInChildren<Rigidbody>(true)){b.isKinematic=true;b.useGravity=false;}
                Wisps[i]=demister;wispModels[i]=wisp.transform;wisp.SetActive(true);wisp.transform.parent.gameObject.SetActive(true);
            }
        }
        void Update()
        {
            // Uses the network clock's time of day in seconds when available, else local
            // Time.time, so wisps stay in step across clients.
            if(Wisps.Length==0)return;double time=ZNet.instance?ZNet.instance.GetTime().TimeOfDay.TotalSeconds:Time.time;
            // Each wisp circles its anchor at radius 0.8 and bobs 0.45 around height 3.2 at twice
            // the orbit rate; one orbit takes 2π/0.35 ≈ 18 s. Example: time 10, i=1 gives angle
            // 3.5+1.7=5.2 rad.
            for(int i=0;i<Wisps.Length;i++)if(Wisps[i]){float angle=(float)((time*0.35+i*1.7)%(Math.PI*2.0));wispModels[i].position=anchors[i]+new Vector3(Mathf.Cos(angle)*0.8f,3.2f+Mathf.Sin(angle*2f)*0.45f,Mathf.Sin(angle)*0.8f);}
        }
        static bool Appearance(MonoBehaviour script)
        {
            // Matching is by simple type name; anything not listed counts as behaviour and is
            // destroyed by callers.
            return script && (script.GetType().Name=="LightFlicker"||script.GetType().Name=="LightLod"||script.GetType().Name=="ZSFX");
        }
        static void SetActive(GameObject item,bool active){if(item)item.SetActive(active);}
    }

    /// <summary>
    /// Ties the source-asset release to the holder's destruction; clearing Release keeps it from
    /// firing twice.
    /// </summary>
    internal sealed class ArenaAssetLease : MonoBehaviour
    {
        public Action Release;
        void OnDestroy(){Release?.Invoke();Release=null;}
    }

    internal sealed class ArenaGeometry:IDisposable
    {
        /// <summary>
        /// Create accepts floor heights 5312 to 5400 and rejects rooms whose meshes reach above
        /// 5490.
        /// </summary>
        public const float MinimumHeight=5312f;
        public GameObject Root{get;private set;}
        public Bounds Bounds{get;private set;}
        public string Kind{get;private set;}
        public Vector3 GroundOrigin{get;private set;}
        public ArenaPortals Portals{get;private set;}
        /// <summary>
        /// True only for geometry made by CreateWalls.
        /// </summary>
        public bool OnTerrain{get{return Kind=="fader_walls";}}
        /// <summary>
        /// Scripts with these type names survive stripping; every other MonoBehaviour is destroyed.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<string> appearanceScripts=new System.Collections.Generic.HashSet<string>{"LightFlicker","LightLod","ZSFX","LodFadeInOut","SimpleMeshCombine","MeshLod","Billboard"};
        sealed class SourceLease{public GameObject Prefab;public Action Release;}
        public static ArenaGeometry Create(string kind,Vector3 floorOrigin)
        {
            if(kind!="north"&&kind!="queen"&&kind!="fader")throw new ArgumentException("Unknown native arena.");if(floorOrigin.y<MinimumHeight||floorOrigin.y>5400f)throw new ArgumentException("Arena is outside the supported navigation range.");
            var source=Acquire(kind);GameObject holder=null;
            try{
                holder=new GameObject("DreadRifts Arena "+kind);holder.SetActive(false);
                var copy=UnityEngine.Object.Instantiate(source.Prefab,Vector3.zero,Quaternion.identity,holder.transform);
                // Child characters are removed, but the copy's own root is spared, since deleting
                // it would delete the whole room.
                foreach(var character in copy.GetComponentsInChildren<Character>(true))if(character&&character.gameObject!=copy)UnityEngine.Object.DestroyImmediate(character.gameObject);
                var raw=MeshBounds(copy.transform);
                // Moves the meshes' bottom centre onto floorOrigin. Example: raw centre x 10, min
                // y −2, centre z 4 and origin (100,5320,50) give a shift of (90,5322,46).
                copy.transform.position+=floorOrigin-new Vector3(raw.center.x,raw.min.y,raw.center.z);
                foreach(var script in copy.GetComponentsInChildren<MonoBehaviour>(true).Reverse())if(script&&!appearanceScripts.Contains(script.GetType().Name))UnityEngine.Object.DestroyImmediate(script);
                foreach(var body in copy.GetComponentsInChildren<Rigidbody>(true)){body.isKinematic=true;body.useGravity=false;}
                // Bounds are recomputed after the move, and the ceiling is checked on world
                // heights.
                var bounds=MeshBounds(copy.transform);if(bounds.max.y>5490f)throw new InvalidOperationException("Native room exceeds the navigation ceiling.");
                // Release is wrapped by Once, so the catch path and the lease's OnDestroy together
                // release the source at most once.
                holder.AddComponent<ArenaAssetLease>().Release=source.Release;
                // SyncTransforms lets FloorSamples raycasts hit the moved colliders at once.
                holder.SetActive(true);copy.SetActive(true);Physics.SyncTransforms();
                return new ArenaGeometry{Kind=kind,Root=holder,Bounds=bounds};
            }catch{if(holder)UnityEngine.Object.Destroy(holder);source.Release();throw;}
        }
        /// <summary>
        /// Casts down from 3 above the top on a grid inset 5 from each edge, keeping hits on this
        /// arena with normal.y above 0.8. Per column it records the lowest such hit whose 0.5–2 m
        /// capsule of radius 0.35 is clear. Example: x from 0 to 30 at spacing 5 gives columns 5 to
        /// 25.
        /// </summary>
        public List<Vector3> FloorSamples(float spacing=5f)
        {
            if(spacing<2f)throw new ArgumentOutOfRangeException("spacing");
            // Terrain walls delegate to BiomeTerrain with a 25-unit sampling radius.
            if(OnTerrain) return BiomeTerrain.FloorSamples(GroundOrigin,25f,spacing);
            var result=new List<Vector3>();
            for(float x=Bounds.min.x+5f;x<=Bounds.max.x-5f;x+=spacing)
                for(float z=Bounds.min.z+5f;z<=Bounds.max.z-5f;z+=spacing)
                    foreach(var hit in Physics.RaycastAll(new Vector3(x,Bounds.max.y+3f,z),Vector3.down,Bounds.size.y+10f,~0,QueryTriggerInteraction.Ignore).Where(h=>h.collider.transform.IsChildOf(Root.transform)&&h.normal.y>0.8f).OrderBy(h=>h.point.y))
                    {if(!Physics.CheckCapsule(hit.point+Vector3.up*0.5f,hit.point+Vector3.up*2f,0.35f,~0,QueryTriggerInteraction.Ignore)){result.Add(hit.point);break;}}
            return result;
        }
        public bool Contains(Vector3 point,float margin=5f)
        {
            // Terrain test: from 15 below to 200 above GroundOrigin, and within a horizontal disc
            // of radius 32, each widened by margin (radius 37 at the default).
            if(OnTerrain)return point.y>=GroundOrigin.y-15f-margin&&point.y<=GroundOrigin.y+200f+margin&&new Vector2(point.x-GroundOrigin.x,point.z-GroundOrigin.z).sqrMagnitude<=(32f+margin)*(32f+margin);
            // Room test: mesh bounds grown by margin on every side.
            return point.y>=Bounds.min.y-margin&&point.y<=Bounds.max.y+margin&&Mathf.Abs(point.x-Bounds.center.x)<=Bounds.extents.x+margin&&Mathf.Abs(point.z-Bounds.center.z)<=Bounds.extents.z+margin;
        }
        public static ArenaGeometry CreateWalls(Vector3 groundOrigin)
        {
            if(!BiomeTerrain.Finite(groundOrigin)||groundOrigin.y<-100f||groundOrigin.y>2000f)throw new ArgumentException("Invalid native terrain origin.");
            var source=Acquire("fader");GameObject holder=null;
            try{
                holder=new GameObject("DreadRifts Arena fader_walls");holder.SetActive(false);
                var copy=UnityEngine.Object.Instantiate(source.Prefab,groundOrigin,Quaternion.identity,holder.transform);
                // The global Random state is saved, seeded with a fixed value for repeatable
                // RandomSpawn picks, and restored so other random sequences are undisturbed.
                var old=UnityEngine.Random.state;
                try{
                    UnityEngine.Random.InitState(9417363);
                    // All spawns are prepared before any is randomized.
                    foreach(var spawn in copy.GetComponentsInChildren<RandomSpawn>(true))spawn.Prepare();
                    foreach(var spawn in copy.GetComponentsInChildren<RandomSpawn>(true))spawn.Randomize(groundOrigin,null,null);
                }finally{UnityEngine.Random.state=old;}
                foreach(var character in copy.GetComponentsInChildren<Character>(true))if(character&&character.gameObject!=copy)UnityEngine.Object.DestroyImmediate(character.gameObject);
                // Everything within 24 horizontal units of the origin is cleared here and below
                // (networked objects, meshes by their world centre, colliders, lights and
                // particles), leaving only the surrounding walls.
                foreach(var view in copy.GetComponentsInChildren<ZNetView>(true).Reverse())if(view&&Radius(view.transform.position,groundOrigin)<24f&&view.gameObject!=copy)UnityEngine.Object.DestroyImmediate(view.gameObject);
                foreach(var mesh in copy.GetComponentsInChildren<MeshFilter>(true))if(mesh&&mesh.sharedMesh&&Radius(mesh.transform.TransformPoint(mesh.sharedMesh.bounds.center),groundOrigin)<24f)UnityEngine.Object.DestroyImmediate(mesh.gameObject);
                foreach(var collider in copy.GetComponentsInChildren<Collider>(true))if(collider&&Radius(collider.transform.position,groundOrigin)<24f)UnityEngine.Object.DestroyImmediate(collider);
                foreach(var light in copy.GetComponentsInChildren<Light>(true))if(light&&Radius(light.transform.position,groundOrigin)<24f)UnityEngine.Object.DestroyImmediate(light);
                foreach(var effect in copy.GetComponentsInChildren<ParticleSystem>(true))if(effect&&Radius(effect.transform.position,groundOrigin)<24f)UnityEngine.Object.DestroyImmediate(effect.gameObject);
                foreach(var script in copy.GetComponentsInChildren<MonoBehaviour>(true).Reverse())if(script&&!appearanceScripts.Contains(script.GetType().Name))UnityEngine.Object.DestroyImmediate(script);
                foreach(var body in copy.GetComponentsInChildren<Rigidbody>(true)){body.isKinematic=true;body.useGravity=false;}
                // Fewer than 20 remaining meshes means the prefab layout is not the one this code
                // expects.
                if(copy.GetComponentsInChildren<MeshFilter>(true).Length<20)throw new InvalidOperationException("The installed FaderLocation wall hierarchy differs from the supported layout.");
                var bounds=MeshBounds(copy.transform);
                holder.AddComponent<ArenaAssetLease>().Release=source.Release;
                var portals = ArenaStartSide.Create(holder.transform, groundOrigin);
                holder.SetActive(true);copy.SetActive(true);Physics.SyncTransforms();
                return new ArenaGeometry{Kind="fader_walls",Root=holder,Bounds=bounds,GroundOrigin=groundOrigin,Portals=portals};
            }catch{if(holder)UnityEngine.Object.Destroy(holder);source.Release();throw;}
        }
        static float Radius(Vector3 point,Vector3 origin){return new Vector2(point.x-origin.x,point.z-origin.z).magnitude;}
        /// <summary>
        /// Destroying the root also destroys any biome services and fires the lease release.
        /// </summary>
        public void Dispose(){if(Root)UnityEngine.Object.Destroy(Root);Root=null;}
        /// <summary>
        /// "fader" and "north" map to their own locations and anything else to the Dvergr entrance.
        /// The location stays loaded while the returned lease is unreleased.
        /// </summary>
        static SourceLease Acquire(string kind)
        {
            var name=kind=="fader"?"FaderLocation":kind=="north"?"DN_Bossroom":"Mistlands_DvergrBossEntrance1";
            var zoneLocation=ZoneManager.Instance.GetZoneLocation(name);if(zoneLocation==null)throw new InvalidOperationException("The installed game does not provide the required arena.");
            zoneLocation.m_prefab.Load();
            // On any failure the catch below releases the location before rethrowing.
            try{
                if(kind=="fader")return new SourceLease{Prefab=zoneLocation.m_prefab.Asset,Release=Once(delegate(){zoneLocation.m_prefab.Release();})};
                if(kind=="north"){
                    // Picks the descendant with the most meshes among those whose meshes all sit
                    // over 1000 above the location root; the root itself spans low meshes and is
                    // excluded.
                    var branch = zoneLocation.m_prefab.Asset.GetComponentsInChildren<Transform>(true)
                        .Select(t=>new{Node=t,Count=t.GetComponentsInChildren<MeshFilter>(true).Length,Bounds=MeshBounds(t)})
                        .Where(x=>x.Count>0&&x.Bounds.min.y>zoneLocation.m_prefab.Asset.transform.position.y+1000f)
                        .OrderByDescending(x=>x.Count).Select(x=>x.Node).FirstOrDefault();
                    if(!branch)throw new InvalidOperationException("The native Northern interior is missing.");
                    return new SourceLease{Prefab=branch.gameObject,Release=Once(delegate(){zoneLocation.m_prefab.Release();})};
                }
                // Fills the dungeon's room list by reflection, loads each room's prefab and keeps
                // the one named dvergr_new_bossroom_ENTRANCE02, releasing every other room. The
                // kept room is released together with the location.
                var dungeon=zoneLocation.m_prefab.Asset.GetComponentInChildren<DungeonGenerator>(true);AccessTools.Method(typeof(DungeonGenerator),"SetupAvailableRooms").Invoke(dungeon,null);
                foreach(var room in (IEnumerable)AccessTools.Field(typeof(DungeonGenerator),"m_availableRooms").GetValue(dungeon)){
                    var reference=AccessTools.Field(room.GetType(),"m_prefab").GetValue(room);AccessTools.Method(reference.GetType(),"Load").Invoke(reference,null);
                    var asset=(GameObject)reference.GetType().GetProperty("Asset").GetValue(reference);if(asset.name=="dvergr_new_bossroom_ENTRANCE02")return new SourceLease{Prefab=asset,Release=Once(delegate(){AccessTools.Method(reference.GetType(),"Release").Invoke(reference,null);zoneLocation.m_prefab.Release();})};
                    AccessTools.Method(reference.GetType(),"Release").Invoke(reference,null);}
                throw new InvalidOperationException("The native Queen room is missing.");
            }catch{zoneLocation.m_prefab.Release();throw;}
        }
        /// <summary>
        /// Later calls are ignored after the first.
        /// </summary>
        static Action Once(Action action){bool released=false;return delegate(){if(released)return;released=true;action();};}
        /// <summary>
        /// Encloses all eight world-space corners of every mesh's local bounds; with no meshes it
        /// returns a zero-size box at the root position.
        /// </summary>
        static Bounds MeshBounds(Transform root)
        {
            bool seen=false;Bounds result=new Bounds(root.position,Vector3.zero);
            foreach(var filter in root.GetComponentsInChildren<MeshFilter>(true)) if(filter.sharedMesh){
                var b=filter.sharedMesh.bounds;for(int x=0;x<2;x++)for(int y=0;y<2;y++)for(int z=0;z<2;z++){
                    Vector3 p=filter.transform.TransformPoint(b.center+Vector3.Scale(b.extents,new Vector3((x==0)?-1:1,(y==0)?-1:1,(z==0)?-1:1)));
                    if(!seen){result=new Bounds(p,Vector3.zero);seen=true;}else result.Encapsulate(p);
                }
            }
            return result;
        }
    }
}
