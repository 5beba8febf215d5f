/*
 * Builds a dungeon room's physical and visual geometry from a character-grid layout, then keeps
 * the exit gate in step with the owning room each frame. Build stores the room and creates floor,
 * wall and water boxes as children. When kit art is available it hides those boxes' renderers and
 * leaves their colliders in place. It then adds the exit gate and, for Camp or Shop rooms, a
 * service trigger. Update later reads owner.DungeonExitOpen. Materials from Mat are destroyed with
 * the scene, and each warning line owns its material through DungeonMaterialLifetime.
 */
using UnityEngine;
using System.Collections.Generic;

namespace LabScavs
{
    /// <summary>
    /// An angle of zero or less draws a single ray. An angle below 360 draws a fan closed back to
    /// origin, and 360 or more draws an open circle. The arc has at least 8 segments, one per 5
    /// degrees, so angle 90 gives 18 segments: 19 arc points plus two origin points. A near-zero
    /// facing falls back to forward, and the line sits flat at height 0.06.
    /// </summary>
    public static class DungeonVisuals { public static LineRenderer Range(Vector3 origin, Vector3 facing, float radius, float angle, float width,Color color){var line=new GameObject("Dungeon warning").AddComponent<LineRenderer>();line.useWorldSpace=true;var material=new Material(Shader.Find("Universal Render Pipeline/Unlit")){color=color};line.sharedMaterial=material;line.gameObject.AddComponent<DungeonMaterialLifetime>().Material=material;line.startWidth=line.endWidth=width;line.startColor=line.endColor=color;var points=new List<Vector3>();origin.y=.06f;if(facing.sqrMagnitude<.001f)facing=Vector3.forward;facing=Vector3.ProjectOnPlane(facing,Vector3.up).normalized;if(angle<=0){points.Add(origin);points.Add(origin+facing*radius);} else {if(angle<360)points.Add(origin);int s=Mathf.Max(8,Mathf.CeilToInt(angle/5));for(int i=0;i<=s;i++)points.Add(origin+Quaternion.Euler(0,-angle*.5f+angle*i/s,0)*facing*radius);if(angle<360)points.Add(origin);}line.positionCount=points.Count;line.SetPositions(points.ToArray());return line;}}
    /// <summary>
    /// Destroys the material created for one warning line when that line's object is destroyed.
    /// </summary>
    public sealed class DungeonMaterialLifetime:MonoBehaviour{public Material Material;void OnDestroy(){if(Material!=null)Destroy(Material);}}
    public sealed class DungeonServiceTarget : MonoBehaviour { public NetworkRoom Room; }
    public sealed class DungeonScene : MonoBehaviour
    {
        NetworkRoom owner; GameObject exitGate; Material exitMaterial; readonly List<Material> materials=new();
        /// <summary>
        /// Returns null on a Null graphics device, so headless runs skip the shader lookup. Any
        /// material that is created is recorded for OnDestroy.
        /// </summary>
        Material Mat(Color color) { if(SystemInfo.graphicsDeviceType==UnityEngine.Rendering.GraphicsDeviceType.Null) return null; var material=new Material(Shader.Find("Universal Render Pipeline/Lit")){color=color}; materials.Add(material); return material; }
        GameObject Box(string name,Vector3 p,Vector3 scale,Material material,int layer=0,bool visible=true){var box=GameObject.CreatePrimitive(PrimitiveType.Cube);box.name=name;box.transform.SetParent(transform,false);box.transform.localPosition=p;box.transform.localScale=scale;box.layer=layer;var renderer=box.GetComponent<Renderer>();renderer.sharedMaterial=material;renderer.enabled=visible;return box;}
        public void Build(NetworkRoom owner, DungeonLayout layout)
        {
            Color ColorOf(float[] q)=> new Color(q[0],q[1],q[2],q.Length>3?q[3]:1);
            this.owner = owner;
            // kit is false without a graphics device, so headless runs always keep the primitive
            // boxes visible.
            bool kit=SystemInfo.graphicsDeviceType!=UnityEngine.Rendering.GraphicsDeviceType.Null && DungeonKitArt.Available;var rules=DungeonRules.Current;Material floor=Mat(ColorOf(rules.presentation.floorColor)), wall=Mat(ColorOf(rules.presentation.wallColor)), water=Mat(new Color(.12f,.30f,.35f));
            // Merge runs of identical cells in a row into a single box.
            for (int row = 0; row < layout.rows; row++)
            { for (int start = 0; start < layout.columns;) {char type=layout.cells[row*layout.columns+start];int end=start+1;while(end<layout.columns&&layout.cells[row*layout.columns+end]==type)end++;int width=end-start;Vector3 center=(layout.Position(start,row)+layout.Position(end-1,row))*.5f;float size=layout.cellSize;
                // Floor is lowered by half its thickness so its top sits at y=0. For example,
                // three matching cells of size 2 become one box 6 wide, centred between the first
                // and last cell.
                if(type!='#')Box("Dry ground",center-Vector3.up*rules.map.floorThickness*.5f,new Vector3(width*size,rules.map.floorThickness,size),floor,0,!kit);
                if(type=='#'||type=='X')Box(type=='#'?"Palisade / rock":"Supply pile",center+Vector3.up*rules.map.wallHeight*.5f,new Vector3(width*size,rules.map.wallHeight,size),wall,0,!kit);
                // Water uses layer 4 and has a thin visible surface plus an invisible wall-height
                // box that stops walking across it.
                if(type=='~'){Box("Water",center+Vector3.up*.025f,new Vector3(width*size,.05f,size),water,4,!kit);Box("Water walking barrier",center+Vector3.up*rules.map.wallHeight*.5f,new Vector3(width*size,rules.map.wallHeight,size),water,4,false);}
                start=end; } }
            var currentRoom=owner.DungeonNode; if(kit) gameObject.AddComponent<DungeonKitArt>().Build(layout);
            // An exit direction near zero falls back to forward so LookRotation gets a usable
            // vector.
            exitMaterial=Mat(Color.red);exitGate=Box("出口封锁 / 清场开放",layout.exit+Vector3.up*rules.presentation.exitHeight*.5f,new Vector3(rules.presentation.exitWidth,rules.presentation.exitHeight,.2f),exitMaterial);exitGate.transform.localRotation=Quaternion.LookRotation(layout.exitDirection.sqrMagnitude>.001f?layout.exitDirection:Vector3.forward);
            if(currentRoom?.kind=="Camp"||currentRoom?.kind=="Shop"){
                // Supply sits 0.7 high, roughly hip-level.
                var trigger=Box(currentRoom.kind=="Camp"?"Camp supply":"Goblin merchant",layout.service+Vector3.up*.7f,new Vector3(1.2f,1.4f,1.2f),wall,0,!kit);trigger.AddComponent<DungeonServiceTarget>().Room=owner;
                if(kit) DungeonKitArt.Model(currentRoom.kind=="Shop"?"N04-goblin-shaman":"M02-cauldron",transform,layout.service,currentRoom.kind=="Shop"?1.4f:.65f);
                // Decorative only; it must never occupy the interaction position.
                var cauldron=GameObject.CreatePrimitive(PrimitiveType.Cylinder);cauldron.name="Black cauldron (decoration)";cauldron.transform.SetParent(transform,false);cauldron.transform.localPosition=layout.service+Vector3.left*2+Vector3.up*.5f;cauldron.transform.localScale=new Vector3(1.5f,1,1.5f);cauldron.GetComponent<Renderer>().sharedMaterial=wall;
                // With kit art, the primitive cauldron stays but its renderer is hidden, and a
                // model is placed at the same offset.
                if(kit){cauldron.GetComponent<Renderer>().enabled=false;DungeonKitArt.Model("M02-cauldron",transform,layout.service+Vector3.left*2,.65f);}
            }
            // Pushes the new transforms to physics so colliders built this frame are in place for
            // queries before the next simulation step.
            Physics.SyncTransforms();
        }
        void Update()
        {
            // When open, the gate loses its collider, turns green and flattens to a 0.08-tall
            // strip at height 0.04. When closed, it returns to full height centred at half height.
            // Because this runs every frame, the gate follows changes in both directions.
            if (exitGate == null || owner == null) return; bool open=owner.DungeonExitOpen; exitGate.GetComponent<Collider>().enabled=!open;if(exitMaterial!=null)exitMaterial.color=open?new Color(.2f,.75f,.35f):new Color(.8f,.15f,.08f);exitGate.transform.localScale=new Vector3(DungeonRules.Current.presentation.exitWidth,open?.08f:DungeonRules.Current.presentation.exitHeight,.2f);var pos=exitGate.transform.localPosition;pos.y=open?.04f:DungeonRules.Current.presentation.exitHeight*.5f;exitGate.transform.localPosition=pos;
        }
        /// <summary>
        /// Box assigns sharedMaterial, so each material in the list is only released here.
        /// </summary>
        void OnDestroy(){foreach(var material in materials)if(material!=null)Destroy(material);}
    }
}
