/*
 * Registers seven custom scrap items and, on the host, places one of each inside the ship. Awake
 * loads the asset bundle and applies the Harmony patches. The prefix on GameNetworkManager.Start
 * runs Initialize, which clones a loaded vanilla scrap Item per definition, builds a network
 * prefab with the bundle model, collider, PhysicsProp and scan node, and registers it through
 * LethalLib. The StartOfRound.Start postfix adds ShipPreviewSpawner on the server, and two
 * GrabbableObject patches pin every instance to its definition's value. Initialize fills each
 * Definition.Item, which Find and the spawner read afterwards.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using LethalLib.Modules;
using System.IO;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace HaloScrap
{
    [BepInPlugin("Garvalio.HaloScrap", "Halo Scrap SHIP PREVIEW TEST FIX1", "1.1.2")]
    [BepInDependency("evaisa.lethallib", "1.2.0")]
    public sealed class Plugin : BaseUnityPlugin {
        /// <summary>
        /// One row per item; Item stays null until Initialize assigns the registered clone.
        /// </summary>
        internal sealed class Definition {
            public string Key, Name;
            public int Value, Rarity, Cap;
            public float Size;
            public Item Item;
            public Definition(string key,string name,int value,int rarity,int cap,float size){Key=key;Name=name;Value=value;Rarity=rarity;Cap=cap;Size=size;}
        }
        /// <summary>
        /// Key must match the bundle assets "Assets/Generated/&lt;Key&gt;.prefab" and
        /// "&lt;Key&gt;Icon.png". The array index also sets each item's slot in the ship layout.
        /// </summary>
        internal static readonly Definition[] Definitions = {
            new Definition("FusionCoil","Fusion Coil",170,28,int.MaxValue,0.65f),
            new Definition("MA5C","MA5C Assault Rifle",65,65,3,0.85f),
            new Definition("Warthog","Warthog",120,8,int.MaxValue,0.32f),
            new Definition("Claws","Custom Halo Energy Claws",120,8,int.MaxValue,0.65f),
            new Definition("EnergySword","Halo 3 Energy Sword",300,1,1,1.05f),
            new Definition("SMG","Halo 2 Anniversary SMG",45,65,3,0.55f),
            new Definition("ReconHelmet","Recon Helmet",70,16,2,0.3f)
        };
        internal static Plugin Instance;
        /// <summary>
        /// The bundle is loaded once in Awake and read later by Initialize; initialized stops a
        /// second GameNetworkManager.Start from registering the items again.
        /// </summary>
        static AssetBundle bundle; static bool initialized;
        void Awake() {
            Instance=this;
            // The bundle file "haloscrap" must sit in the same folder as the plugin assembly.
            bundle=AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(Info.Location),"haloscrap"));
            // Throwing here ends Awake before PatchAll, so no patches are applied and nothing is
            // registered.
            if (!bundle) throw new FileNotFoundException("Halo Scrap visual bundle missing or incompatible");
            new Harmony("Garvalio.HaloScrap").PatchAll();
            Logger.LogInfo("Halo Scrap SHIP PREVIEW TEST loaded. Disable the regular build; this test creates ship scrap. Host and every player must install this version. Gameplay/multiplayer testing is user-performed.");
        }

        /// <summary>
        /// Replaces every bundle material with a copy of a game-owned HDRP/Lit material that
        /// carries the bundle's albedo, so the models use a shader the game supports. The
        /// template's own renderers are searched first, then every loaded scrap prefab, skipping
        /// materials named "HaloScrap_" so earlier copies are not reused as the base.
        /// </summary>
        static void BindGameMaterials(GameObject visual,Item template) {
            Material supportReference=template.spawnPrefab.GetComponentsInChildren<Renderer>(true)
                .SelectMany(r=>r.sharedMaterials)
                .FirstOrDefault(m=>m && m.shader && m.shader.name=="HDRP/Lit" && m.shader.isSupported);
            if(!supportReference) supportReference=Resources.FindObjectsOfTypeAll<Item>()
                .Where(i=>i.spawnPrefab && i.isScrap)
                .SelectMany(i=>i.spawnPrefab.GetComponentsInChildren<Renderer>(true))
                .SelectMany(r=>r.sharedMaterials)
                .FirstOrDefault(m=>m && m.shader && m.shader.name=="HDRP/Lit" && m.shader.isSupported && !m.name.StartsWith("HaloScrap_"));
            if(!supportReference) throw new System.InvalidOperationException("No supported game-owned HDRP/Lit scrap material found. Refusing to create pink Halo Scrap.");

            foreach(Renderer rd in visual.GetComponentsInChildren<Renderer>(true)) {
                Material[] mats=rd.sharedMaterials;
                for(int i=0;i<mats.Length;i++) {
                    Material old=mats[i];
                    if(!old) throw new InvalidDataException("Missing Halo material data");
                    // Bundle materials may keep their colour texture in either _MainTex or
                    // _BaseColorMap.
                    Texture albedo=old.HasProperty("_MainTex")?old.GetTexture("_MainTex"):old.GetTexture("_BaseColorMap");
                    if(!albedo) throw new InvalidDataException("Missing Halo albedo: "+old.name);
                    // Bundle materials whose names start with "HALO_EMISSIVE_" get the glow.
                    bool emissive=old.name.StartsWith("HALO_EMISSIVE_");
                    Material mat=new Material(supportReference);
                    mat.name="HaloScrap_"+old.name;
                    mat.SetTexture("_BaseColorMap",albedo);
                    mat.SetColor("_BaseColor",Color.white);
                    // The copy inherits the reference material's maps; clearing them stops the
                    // vanilla item's normals or masks from showing on the Halo albedo.
                    foreach(string property in new [] {"_NormalMap","_MaskMap","_DetailMap","_BentNormalMap","_HeightMap","_CoatMaskMap"}) if(mat.HasProperty(property)) mat.SetTexture(property,null);
                    mat.SetFloat("_Metallic",0.25f); mat.SetFloat("_Smoothness",0.30f);
                    // Emissive colour is (0.05, 0.40, 1.00) × 2 = (0.1, 0.8, 2.0), an HDR blue;
                    // other materials get black so they do not glow.
                    mat.SetColor("_EmissiveColor",emissive?new Color(0.05f,0.40f,1.00f)*2f:Color.black);
                    mat.SetTexture("_EmissiveColorMap",emissive?albedo:null);
                    if(emissive) mat.EnableKeyword("_EMISSIVE_COLOR_MAP"); else mat.DisableKeyword("_EMISSIVE_COLOR_MAP");
                    mats[i]=mat;
                }
                // sharedMaterials returns an array copy, so the edited array has to be assigned
                // back for the renderer to change.
                rd.sharedMaterials=mats;
            }
            Instance.Logger.LogInfo("Material FIX1: "+visual.name+" uses game-owned "+supportReference.shader.name+"; supported="+supportReference.shader.isSupported);
        }
        internal static Definition Find(Item item) { return Definitions.FirstOrDefault(x=>x.Item==item); }
        internal static void Initialize() {
            if(initialized) return;
            Item[] all=Resources.FindObjectsOfTypeAll<Item>();
            // Any field of the template not overwritten below, such as its sounds, carries over to
            // every clone.
            Item template=all.FirstOrDefault(x=>x.isScrap && x.spawnPrefab && x.spawnPrefab.GetComponent<PhysicsProp>()!=null);
            if(!template) throw new System.InvalidOperationException("No vanilla PhysicsProp scrap template is loaded. Cannot register Halo Scrap safely.");
            foreach(Definition def in Definitions) {
                GameObject model=bundle.LoadAsset<GameObject>("Assets/Generated/"+def.Key+".prefab");
                if(!model) throw new InvalidDataException("Missing prefab "+def.Key);
                Item item=Object.Instantiate(template); item.name="HaloScrap_"+def.Key;
                // minValue and maxValue are equal, so the price cannot be rolled; the
                // GrabbableObject patches enforce the same value again.
                item.itemName=def.Name; item.isScrap=true; item.minValue=def.Value; item.maxValue=def.Value; item.creditsWorth=def.Value;
                item.itemIcon=bundle.LoadAsset<Sprite>("Assets/Generated/"+def.Key+"Icon.png");
                if(!item.itemIcon) throw new InvalidDataException("Missing unique model icon: "+def.Key);
                // Every item gets the same one-handed, battery-free setup and weight, whatever the
                // template had.
                item.weight=1.05f; item.twoHanded=false; item.twoHandedAnimation=false; item.requiresBattery=false;
                item.isDefensiveWeapon=false; item.itemSpawnsOnGround=true; item.toolTips=new string[0]; item.meshVariants=new Mesh[0]; item.materialVariants=new Material[0];
                item.canBeInspected=false; item.saveItemVariable=false; item.rotationOffset=Vector3.zero;
                item.positionOffset=new Vector3(0f,0f,0.10f); item.restingRotation=Vector3.zero; item.verticalOffset = 0.04f; item.floorYOffset=0;
                // LethalLib creates the prefab with the NetworkObject that the spawner later calls
                // Spawn on.
                GameObject prefab=NetworkPrefabs.CreateNetworkPrefab("HaloScrap_"+def.Key);
                prefab.layer=LayerMask.NameToLayer("Props"); prefab.tag="PhysicsProp";
                GameObject visual=Object.Instantiate(model,prefab.transform); visual.name="HaloVisual";
                BindGameMaterials(visual,template);
                // Runs after instantiation so every child of the model, not only the root, ends up
                // on the Props layer.
                foreach(Transform t in visual.GetComponentsInChildren<Transform>(true)) t.gameObject.layer=prefab.layer;
                MeshRenderer[] renderers=visual.GetComponentsInChildren<MeshRenderer>(true);
                // The bounds start from renderers[0], so each model needs at least one
                // MeshRenderer. They are in world space and are merged across every part.
                Bounds bounds=renderers[0].bounds; foreach(MeshRenderer r in renderers) bounds.Encapsulate(r.bounds);
                BoxCollider collider=prefab.AddComponent<BoxCollider>();
                // The world-space centre is converted into prefab-local space; the size is used
                // unchanged.
                collider.center=prefab.transform.InverseTransformPoint(bounds.center); collider.size=bounds.size;
                PhysicsProp prop=prefab.AddComponent<PhysicsProp>(); prop.itemProperties=item; prop.grabbable=true; prop.grabbableToEnemies=true; prop.mainObjectRenderer=renderers[0];
                // The scan node sits at the collider centre, in the middle of the model.
                GameObject node=new GameObject("ScanNode"); node.transform.SetParent(prefab.transform,false); node.transform.localPosition=collider.center;
                // The layer is assigned as 22 and then checked against the game's "ScanNode"
                // layer, so a changed layer number stops registration.
                node.layer=22; if(LayerMask.NameToLayer("ScanNode")!=22) throw new System.InvalidOperationException("Unexpected game ScanNode layer");
                BoxCollider trigger=node.AddComponent<BoxCollider>(); trigger.size=Vector3.one*0.35f; trigger.isTrigger=false;
                // subText shows the fixed price, e.g. "Value: $170" for the Fusion Coil.
                ScanNodeProperties scan=node.AddComponent<ScanNodeProperties>(); scan.headerText=def.Name; scan.subText="Value: $"+def.Value; scan.scrapValue=def.Value; scan.nodeType=2; scan.minRange=0; scan.maxRange=13; scan.requiresLineOfSight=true; scan.creatureScanID=-1;
                // Setting def.Item is what Find and the spawner's readiness check depend on.
                item.spawnPrefab=prefab; def.Item=item; Items.RegisterItem(item);
                Instance.Logger.LogInfo("Registered "+def.Name+" value="+def.Value+" rarity="+def.Rarity+" cap="+def.Cap);
            }
            initialized=true;
        }
        internal static void Log(string text) { Instance.Logger.LogInfo(text); }
        /// <summary>
        /// A prefix runs before GameNetworkManager.Start, so the items are registered before
        /// networking starts.
        /// </summary>
        [HarmonyPatch(typeof(GameNetworkManager),"Start")]
        static class Registration { [HarmonyPrefix] static void Prefix(){Initialize();} }
        /// <summary>
        /// Only the server gets the spawner, and the component check keeps a second Start from
        /// adding another one.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound),"Start")]
        static class PreviewStart { [HarmonyPostfix] static void Postfix(StartOfRound __instance){if(__instance.IsServer && !__instance.GetComponent<ShipPreviewSpawner>()) __instance.gameObject.AddComponent<ShipPreviewSpawner>();} }
        /// <summary>
        /// A postfix on Start writes the definition value onto each Halo item once it exists.
        /// </summary>
        [HarmonyPatch(typeof(GrabbableObject),"Start")]
        static class PreviewValue { [HarmonyPostfix] static void Postfix(GrabbableObject __instance){Definition d=Find(__instance.itemProperties); if(d!=null)__instance.SetScrapValue(d.Value);} }
        /// <summary>
        /// Any value passed to SetScrapValue for a Halo item is replaced, so a rolled 90 on a
        /// Fusion Coil becomes 170.
        /// </summary>
        [HarmonyPatch(typeof(GrabbableObject),nameof(GrabbableObject.SetScrapValue))]
        static class ExactValue { [HarmonyPrefix] static void Prefix(GrabbableObject __instance,ref int setValueTo){Definition d=Find(__instance.itemProperties); if(d!=null)setValueTo=d.Value;} }
    }
    /// <summary>
    /// A coroutine on the StartOfRound object that waits for the ship and network to be ready, then
    /// spawns the missing preview items once.
    /// </summary>
    public sealed class ShipPreviewSpawner : MonoBehaviour {
        /// <summary>
        /// Makes sure the spawn pass runs only once per component, even if Start is entered again.
        /// </summary>
        bool attempted;
        System.Collections.IEnumerator Start() {
            StartOfRound round=GetComponent<StartOfRound>();
            // Polls once per frame for up to 1800 frames, stopping early if the object is gone or
            // this is no longer the server.
            for(int wait=0;wait<1800;wait++) {
                if(!round || !round.IsServer) yield break;
                // Spawning needs the network listening, the ship transforms and room bounds
                // present, and every definition registered.
                if(round.IsSpawned && NetworkManager.Singleton && NetworkManager.Singleton.IsListening && round.elevatorTransform && round.shipInnerRoomBounds && RoundManager.Instance && RoundManager.Instance.mapPropsContainer && Plugin.Definitions.All(d=>d.Item!=null)) break;
                if(wait==1799){Plugin.Log("SHIP PREVIEW: ship setup was not ready; no items spawned. Rehost to retry.");yield break;}
                yield return null;
            }
            // Waits two more frames after readiness before spawning.
            yield return null;
            yield return null;
            if(attempted || !round || !round.IsServer) yield break;
            attempted=true;
            int spawned=0,reused=0;
            GrabbableObject[] existing=Object.FindObjectsOfType<GrabbableObject>();
            // Falls back to the first player spawn point when there is no mid-ship node; only its
            // height is kept, since x and z come from the room bounds centre.
            Vector3 center=round.middleOfShipNode?round.middleOfShipNode.position:round.playerSpawnPositions[0].position;
            Collider room=round.shipInnerRoomBounds;
            Vector3 safeCenter=room.bounds.center; center.x=safeCenter.x; center.z=safeCenter.z;
            for(int i=0;i<Plugin.Definitions.Length;i++) {
                Plugin.Definition def=Plugin.Definitions[i];
                // Makes two columns 1.5 apart and four rows 1.25 apart. i=0 gives side −0.75,
                // depth (0−1.5)×1.25 = −1.875; i=6 gives side −0.75, depth (3−1.5)×1.25 = 1.875.
                float side=i%2==0?-0.75f:0.75f; float depth=((i/2)-1.5f)*1.25f;
                Vector3 target=center+round.elevatorTransform.right*side+round.elevatorTransform.forward*depth;
                // ClosestPoint returns the sample itself when it is inside the room collider;
                // otherwise it pulls x and z back to the room's edge.
                Vector3 sample=target+Vector3.up*0.5f; Vector3 safe=room.ClosestPoint(sample);
                target.x=safe.x; target.z=safe.z;
                RaycastHit support;
                // Casts down 3 units from 0.8 above the spot, ignoring triggers, and rests the
                // item 0.06 above the hit. With no hit it uses the centre height.
                if(Physics.Raycast(target+Vector3.up*0.8f,Vector3.down,out support,3f,round.collidersAndRoomMask,QueryTriggerInteraction.Ignore)) target.y=support.point.y+0.06f;
                else target.y=center.y+0.06f;
                // An item of the same type already in the ship, elevator or room bounds counts as
                // present, so saved items are not duplicated.
                GrabbableObject existingObject=existing.FirstOrDefault(g=>g.itemProperties==def.Item && (g.isInShipRoom||g.isInElevator||room.bounds.Contains(g.transform.position)));
                if(existingObject){reused++;continue;}
                // Parented to the elevator transform so the item moves with the ship.
                GameObject itemObject=Object.Instantiate(def.Item.spawnPrefab,target,round.elevatorTransform.rotation,round.elevatorTransform);
                GrabbableObject grab=itemObject.GetComponent<GrabbableObject>();
                // Marks the item as ship scrap that persists through rounds, and resets fallTime.
                grab.isInElevator=true; grab.isInShipRoom=true; grab.isInFactory=false; grab.scrapPersistedThroughRounds=true; grab.fallTime=0f;
                grab.SetScrapValue(def.Value);
                // Spawn(false) means the network object is not destroyed when the scene unloads.
                itemObject.GetComponent<NetworkObject>().Spawn(false); spawned++;
            }
            Plugin.Log("SHIP PREVIEW: spawned "+spawned+" items on the host; reused "+reused+" matching ship items. One preview setup per lobby; moon transitions do not respawn the set.");
        }
    }
}
