/*
 * Maps island-expedition mission ids to the expedition that owns them and answers whether a
 * mission belongs to the set, is unlocked or is satisfied, and where its compass target is.
 * Cloudfern ids are matched as literal strings against flags on the active Cloudfern expedition.
 * Lagoonveil ids are passed to LagoonveilMissions. All remaining ids are looked up by their
 * position in the Bamboohush order, and those missions unlock one after another. A scriptable art
 * asset also supplies per-destination crystals, icons, colours, symbols and display names.
 */
using System; using DradeRa.Missions; using UnityEngine;
namespace DradeRa.Community {
 /// <summary>
 /// A mission's position in this array is its step number, which is compared against the Bamboohush
 /// expedition's completed count.
 /// </summary>
 public static class IslandExpeditionMissions { public static readonly string[] Order={"bamboohush-01","bamboohush-02","bamboohush-03","bamboohush-04","bamboohush-05","bamboohush-06","bamboohush-07","bamboohush-08","bamboohush-09","bamboohush-10"};
  public static bool Contains(string id)=>Array.IndexOf(Order,id)>=0||LagoonveilMissions.Contains(id)||id=="cloudfern-01"||id=="cloudfern-02"||id=="cloudfern-03"||id=="cloudfern-04"||id=="cloudfern-05"||id=="cloudfern-06"||id=="cloudfern-07"||id=="cloudfern-08"||id=="cloudfern-09"||id=="cloudfern-10"; public static int Index(string id)=>Array.IndexOf(Order,id);
  /// <summary>
  /// Each Cloudfern id reads exactly one unlock flag and is false when no Cloudfern expedition is
  /// active. The Cloudfern and Lagoonveil checks run before the Bamboohush index lookup.
  /// </summary>
  public static bool Unlocked(string id){ if(id=="cloudfern-10") return CloudfernExpedition.Active&&CloudfernExpedition.Active.WelcomeUnlocked; if(id=="cloudfern-09") return CloudfernExpedition.Active&&CloudfernExpedition.Active.HomeUnlocked; if(id=="cloudfern-08") return CloudfernExpedition.Active&&CloudfernExpedition.Active.PerchUnlocked; if(id=="cloudfern-07") return CloudfernExpedition.Active&&CloudfernExpedition.Active.LoopUnlocked; if(id=="cloudfern-06") return CloudfernExpedition.Active&&CloudfernExpedition.Active.GlideUnlocked; if(id=="cloudfern-05") return CloudfernExpedition.Active&&CloudfernExpedition.Active.RestUnlocked; if(id=="cloudfern-04") return CloudfernExpedition.Active&&CloudfernExpedition.Active.CrossingUnlocked; if(id=="cloudfern-03") return CloudfernExpedition.Active&&CloudfernExpedition.Active.GuideUnlocked; if(id=="cloudfern-02") return CloudfernExpedition.Active&&CloudfernExpedition.Active.ArrivalUnlocked; if(id=="cloudfern-01") return CloudfernExpedition.Active&&CloudfernExpedition.Active.Unlocked; if(LagoonveilMissions.Contains(id)) return LagoonveilMissions.Unlocked(id);
   // For "bamboohush-03", i is 2, so it unlocks only when the expedition is available,
   // "first-family-empty-nests" is complete, CompletedCount is at least 2 and "bamboohush-02" is
   // complete in the timeline. The first mission needs only the shared gates. An unknown id gives
   // i of -1 and returns false, and so does a null State, because comparing null with an int is
   // false.
   int i=Index(id); var e=BamboohushExpedition.Active; return i>=0&&e&&e.IsAvailable&&MissionTimelineController.IsComplete("first-family-empty-nests")&&(i==0||(e.State?.CompletedCount>=i&&MissionTimelineController.IsComplete(Order[i-1])));
 }
  /// <summary>
  /// Any missing expedition or state counts as unsatisfied. A Bamboohush mission is satisfied once
  /// the completed count passes its index, so index 2 needs a count of 3.
  /// </summary>
  public static bool Satisfied(string id){ if(id=="cloudfern-10") return CloudfernExpedition.Active?CloudfernExpedition.Active.State?.Welcomed??false:false; if(id=="cloudfern-09") return CloudfernExpedition.Active?CloudfernExpedition.Active.State?.HomePractised??false:false; if(id=="cloudfern-08") return CloudfernExpedition.Active?CloudfernExpedition.Active.State?.PerchRestored??false:false; if(id=="cloudfern-07") return CloudfernExpedition.Active?CloudfernExpedition.Active.State?.Looped??false:false; if(id=="cloudfern-06") return CloudfernExpedition.Active?CloudfernExpedition.Active.State?.Glided??false:false; if(id=="cloudfern-05") return CloudfernExpedition.Active?CloudfernExpedition.Active.State?.Rested??false:false; if(id=="cloudfern-04") return CloudfernExpedition.Active?CloudfernExpedition.Active.State?.Crossed??false:false; if(id=="cloudfern-03") return CloudfernExpedition.Active?CloudfernExpedition.Active.State?.GuideDemonstrated??false:false; if(id=="cloudfern-02") return CloudfernExpedition.Active?CloudfernExpedition.Active.State?.Arrived??false:false; if(id=="cloudfern-01") return CloudfernExpedition.Active?CloudfernExpedition.Active.State?.Invited??false:false; if(LagoonveilMissions.Contains(id)) return LagoonveilMissions.Satisfied(id); int i=Index(id); return i>=0&&BamboohushExpedition.Active&&BamboohushExpedition.Active.State?.CompletedCount>i; }
  /// <summary>
  /// The outputs are cleared first so they hold defined values whenever false is returned. By the
  /// last check, Contains can only match an id in the Bamboohush order.
  /// </summary>
  public static bool TryGetCompassTarget(string id,out Transform target,out string label){target=null;label=string.Empty; if(id=="cloudfern-01"||id=="cloudfern-02"||id=="cloudfern-03"||id=="cloudfern-04"||id=="cloudfern-05"||id=="cloudfern-06"||id=="cloudfern-07"||id=="cloudfern-08"||id=="cloudfern-09"||id=="cloudfern-10") return CloudfernExpedition.Active&&CloudfernExpedition.Active.TryGetCompassTarget(id,out target,out label); if(LagoonveilMissions.Contains(id)) return LagoonveilExpedition.Active&&LagoonveilExpedition.Active.TryGetCompassTarget(id,out target,out label); return Contains(id)&&BamboohushExpedition.Active&&BamboohushExpedition.Active.TryGetCompassTarget(id,out target,out label);}
 }
 /// <summary>
 /// Both arrays hold 11 slots and are indexed by casting a RememberedDestination to int.
 /// </summary>
 public sealed class IslandTravelArt:ScriptableObject{[SerializeField]Texture2D[]islandIcons=new Texture2D[11];[SerializeField]GameObject[]crystalVariants=new GameObject[11];[SerializeField]GameObject returnCrystal;[SerializeField]Texture2D selectorFrame;[SerializeField]Material gemMaterial,runeMaterial;public Texture2D SelectorFrame=>selectorFrame;public Material GemMaterial=>gemMaterial;public Material RuneMaterial=>runeMaterial;
 /// <summary>
 /// Falls back to the return crystal when the index is out of range or that slot is unassigned.
 /// </summary>
 public GameObject Crystal(RememberedDestination id)=>crystalVariants!=null&&(int)id>=0&&(int)id<crystalVariants.Length&&crystalVariants[(int)id]?crystalVariants[(int)id]:returnCrystal;
 /// <summary>
 /// Icon returns null for an out-of-range destination. DisplayName adds a space only for
 /// CrystalCave and uses the enum name for every other destination.
 /// </summary>
 public GameObject ReturnCrystal=>returnCrystal;public Texture2D Icon(RememberedDestination island)=>(int)island<0||(int)island>=islandIcons.Length?null:islandIcons[(int)island];public static string DisplayName(RememberedDestination destination)=>destination==RememberedDestination.CrystalCave?"Crystal Cave":destination.ToString();
 /// <summary>
 /// Any destination not listed here gets the pink default colour.
 /// </summary>
 public static Color Colour(RememberedDestination island){switch(island){case RememberedDestination.Birchrest:return new Color(1f,.66f,.19f);case RememberedDestination.Pinewatch:return new Color(.28f,.8f,.45f);case RememberedDestination.Emberreach:return new Color(1,.30f,.25f);case RememberedDestination.Bamboohush:return new Color(.68f,.9f,.20f);case RememberedDestination.Lagoonveil:return new Color(.15f,.85f,.9f);case RememberedDestination.Cloudfern:return new Color(.48f,.75f,1f);case RememberedDestination.Moonbloom:return new Color(.72f,.45f,1f);case RememberedDestination.Rootwater:return new Color(.10f,.60f,.55f);case RememberedDestination.Emberfruit:return new Color(1,.48f,.12f);case RememberedDestination.CrystalCave:return new Color(.68f,.63f,1f);default:return new Color(1,.7f,.85f);}}
 /// <summary>
 /// Any destination not listed here gets the symbol "Shell".
 /// </summary>
 public static string Symbol(RememberedDestination island)=>island==RememberedDestination.Birchrest?"Leaf":island==RememberedDestination.Pinewatch?"Pine":island==RememberedDestination.Emberreach?"Flame":island==RememberedDestination.Bamboohush?"Bamboo":island==RememberedDestination.Lagoonveil?"Wave":island==RememberedDestination.Cloudfern?"Fern":island==RememberedDestination.Moonbloom?"Flower":island==RememberedDestination.Rootwater?"Roots":island==RememberedDestination.Emberfruit?"Fruit":island==RememberedDestination.CrystalCave?"Crystal":"Shell"; }
}
