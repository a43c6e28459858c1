/*
 * Decides whether an item can be salvaged at the current station and for how much, and connects
 * this to the optional companion mod's salvage feature. Refunds start from Investment. That is the
 * item's stored ledger when present; otherwise it is the recipe cost summed over quality levels
 * plus estimated socket and enchant costs. Rows splits each ledger entry into a guaranteed part
 * and a chance-based recoverable part. When the companion is loaded and StationLimits.Active is
 * set, Install patches its salvage API so that its permission, station, recipe and refund queries
 * are answered here and its older salvage paths are disabled. Any failure while patching removes
 * those patches and sets failed, which also makes later optional calls return early.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace ValheimUltimateUpgrades {
internal static class SalvageSystem {
    /// <summary>
    /// One refund line: the item prefab, the amount always returned, and an extra amount that is
    /// returned only through a positive talent chance.
    /// </summary>
    internal sealed class Row { internal ItemDrop Item; internal int Base, Extra; }
    /// <summary>
    /// installed and failed make companion patching happen at most once. ownInstalled tracks this
    /// mod's own hooks separately.
    /// </summary>
    static Type api; static bool installed, failed, ownInstalled;
    /// <summary>
    /// Placeholder recipes made by RecipeFallback, cached per item id.
    /// </summary>
    static readonly Dictionary<string,Recipe> synthetic=new Dictionary<string,Recipe>();
    internal static bool Ready { get { return StationLimits.Active; } }
    internal static object Call(string name,params object[] args){ return AccessTools.Method(api,name).Invoke(null,args); }
    /// <summary>
    /// Removes the clone suffix from the drop prefab's name, so "Torch(Clone)" gives "Torch".
    /// Returns null when the item has no drop prefab.
    /// </summary>
    internal static string Id(ItemDrop.ItemData item){ return item==null || !item.m_dropPrefab ? null : item.m_dropPrefab.name.Replace("(Clone)","").Trim(); }
    internal static bool IsTorch(ItemDrop.ItemData item){ return Id(item)=="Torch"; }

    /// <summary>
    /// A recipe without a station matches only a torch at the workbench. Otherwise the names must
    /// be equal, ordinal and ignoring the clone suffix, and an empty current name never matches.
    /// </summary>
    internal static bool MatchesStation(CraftingStation current,Recipe recipe){
        if(!current || !recipe) return false;
        string currentName=current.gameObject.name.Replace("(Clone)","").Trim();
        if(!recipe.m_craftingStation)
            return recipe.m_item && IsTorch(recipe.m_item.m_itemData) && currentName=="piece_workbench";
        return currentName.Length>0 && string.Equals(currentName,recipe.m_craftingStation.gameObject.name.Replace("(Clone)","").Trim(),StringComparison.Ordinal);
    }
    internal static bool AtItemStation(Player player,ItemDrop.ItemData item){ return player && MatchesStation(player.GetCurrentCraftingStation(),RecipeFor(item)); }
    internal static bool AvailableHere(ItemDrop.ItemData item){ return AtItemStation(Player.m_localPlayer,item) && Can(item); }

    /// <summary>
    /// Returns the first enabled recipe with resources that produces an item of the same shared
    /// name and does not list that item among its own inputs, so recipes that consume the item
    /// itself are skipped. A torch matches only torch recipes.
    /// </summary>
    internal static Recipe RecipeFor(ItemDrop.ItemData item){
        if(item==null || item.m_shared==null || !ObjectDB.instance) return null;
        foreach(Recipe recipe in ObjectDB.instance.m_recipes)
            if(recipe && recipe.m_enabled && recipe.m_item && recipe.m_item.m_itemData.m_shared.m_name==item.m_shared.m_name && recipe.m_resources!=null && (!IsTorch(item) || IsTorch(recipe.m_item.m_itemData))){
                bool selfCost=false; foreach(Piece.Requirement r in recipe.m_resources) if(r.m_resItem && r.m_resItem.m_itemData.m_shared.m_name==item.m_shared.m_name) selfCost=true;
                if(!selfCost) return recipe;
            }
        return null;
    }
    /// <summary>
    /// A stored record takes priority and is returned as is. A corrupt record throws, which Can
    /// turns into "not salvageable".
    /// </summary>
    internal static SalvageLedger Investment(ItemDrop.ItemData item){
        var ledger=new SalvageLedger(); if(item==null || item.m_shared==null) return ledger;
        if(item.m_quality>10000) throw new InvalidOperationException("Invalid quality for refund calculation");
        string saved; if(item.m_customData.TryGetValue(SalvageLedger.Key,out saved)){ if(!SalvageLedger.TryDecode(saved,out ledger)) throw new InvalidOperationException("Invalid item investment record"); return ledger; }
        Recipe recipe=RecipeFor(item);
        if(recipe){ foreach(Piece.Requirement requirement in recipe.m_resources) if(requirement.m_resItem){
                // Sums the requirement across every quality level up to the item's quality. For
                // example, 4 at quality 1 and 2 at quality 2 give 6 for a quality 2 item. checked
                // makes an overflow throw instead of wrapping.
                long cost=0; for(int quality=1; quality<=Math.Max(1,item.m_quality); ++quality) cost=checked(cost+Math.Max(0,requirement.GetAmount(quality)));
                // Multiplies by the stack before dividing by the recipe yield, using integer
                // division. For example, a cost of 6 with a stack of 3 and a yield of 4 gives 18/4
                // = 4.
                cost=checked(cost*Math.Max(1,item.m_stack))/Math.Max(1,recipe.m_amount); ledger.Add(Id(requirement.m_resItem.m_itemData),cost);
                // For recipes that need only one ingredient, only the first requirement with an
                // item is charged.
                if(recipe.m_requireOnlyOneIngredient) break;
            }
        }
        // Reached only when there is no stored record, so the estimates are never added on top of
        // a record.
        SalvageTracking.Legacy(item,ledger);
        return ledger;
    }
    /// <summary>
    /// Throws if a ledger id has no item prefab or an amount is above 1,000,000, so that the int
    /// casts below stay in range.
    /// </summary>
    internal static List<Row> Rows(ItemDrop.ItemData item){
        var rows=new List<Row>(); SalvageLedger ledger=Investment(item);
        foreach(KeyValuePair<string,long> paid in ledger.Paid){
            GameObject prefab=ObjectDB.instance.GetItemPrefab(paid.Key); ItemDrop drop=prefab?prefab.GetComponent<ItemDrop>():null;
            if(!drop) throw new InvalidOperationException("Missing refund prefab: "+paid.Key); if(paid.Value>1000000) throw new InvalidOperationException("Refund amount exceeds safe transaction size");
            rows.Add(new Row{Item=drop,Base=(int)SalvageLedger.Guaranteed(paid.Value),Extra=(int)SalvageLedger.Recoverable(paid.Value)});
        }
        return rows;
    }
    /// <summary>
    /// Returns the companion's talent chance clamped to 0..1, with NaN treated as 0. The first
    /// failure sets failed, which turns off every later optional call.
    /// </summary>
    internal static float Chance(string id){
        if(api==null || failed) return 0;
        try{ float value=(float)Call("ReturnChance",id); return float.IsNaN(value)?0:Mathf.Clamp01(value); }
        catch(Exception e){ Debug.LogWarning("[VUU] Optional salvage talent unavailable: "+e.Message); failed=true; return 0; }
    }
    /// <summary>
    /// Salvageable when any row returns something for certain, or has an extra amount with a
    /// positive chance. Exceptions from Investment or Rows make this return false.
    /// </summary>
    internal static bool Can(ItemDrop.ItemData item){
        try{ if(item==null || item.m_shared==null || item.m_stack<=0) return false;
            foreach(Row row in Rows(item)) if(row.Base>0 || (row.Extra>0 && Chance(Id(row.Item.m_itemData))>0)) return true;
        }catch(Exception e){ Debug.LogWarning("[VUU] Salvage blocked: "+e.Message); }
        return false;
    }
    // Own investment tracking is immaterial to Path of Valheiman and must not be
    // lost merely because that optional mod is absent from a session.
    [HarmonyPatch(typeof(InventoryGui),"Awake")] static class AwakeHook { [HarmonyPostfix] static void Postfix(){ Install(); } }
    /// <summary>
    /// Also runs on every crafting panel update, and the flags in Install make repeated calls
    /// return early.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui),"UpdateCraftingPanel")]
    static class InstallHook { [HarmonyPrefix] static void Prefix(){ Install(); } }
    /// <summary>
    /// When the companion type is missing, neither flag is set, so the lookup is tried again on the
    /// next call.
    /// </summary>
    internal static void Install(){
        if(!ownInstalled){ SalvageTracking.InstallOwn(new Harmony("local.valheim.ultimateupgrades.salvage.history")); ownInstalled=true; }
        if(installed || failed) return;
        api=OptionalTypes.Find("PathOfValheiman","PassiveTree.CraftSalvage");
        if(api==null) return;
        var h=new Harmony("local.valheim.ultimateupgrades.salvage");
        // Prefixes replace the companion's answers, and postfixes re-hide its legacy tab after it
        // draws.
        try{ Patch(h,"Allowed","Allowed",null); Patch(h,"Returns","Returns",null); Patch(h,"RecipeOf",null,"RecipeFallback"); Patch(h,"AtStation","AtStation",null);
            Patch(h,"Salvage","Guard",null); Patch(h,"Place",null,"Style"); Patch(h,"Make","NoLegacyMake","Style"); Patch(h,"Runecarver","NoDisenchant",null);
            SalvageTracking.Install(h); Type gui=OptionalTypes.Find("PathOfValheiman","PassiveTree.CraftSalvage+Gui_Recipe");
            h.Patch(AccessTools.Method(gui,"Postfix"),null,new HarmonyMethod(typeof(SalvageSystem),"Preview"),null,null);
            Type panel=OptionalTypes.Find("PathOfValheiman","PassiveTree.CraftSalvage+Gui_Panel");
            h.Patch(AccessTools.Method(panel,"Postfix"),null,new HarmonyMethod(typeof(SalvageSystem),"Style"),null,null);
            installed=true;
        }catch(Exception e){ h.UnpatchAll(h.Id); failed=true; Debug.LogError("[VUU] Salvage integration disabled: "+e); }
    }
    /// <summary>
    /// Throws for a missing method so that Install fails as a whole instead of running with only
    /// some patches applied.
    /// </summary>
    static void Patch(Harmony h,string name,string pre,string post){
        var m=AccessTools.Method(api,name); if(m==null) throw new MissingMethodException(api.FullName,name);
        h.Patch(m,pre==null?null:new HarmonyMethod(typeof(SalvageSystem),pre),post==null?null:new HarmonyMethod(typeof(SalvageSystem),post),null,null);
    }
    /// <summary>
    /// Each prefix that returns false skips the companion's original and uses __result. While
    /// StationLimits.Active is unset, the original runs unchanged.
    /// </summary>
    static bool Allowed(ItemDrop.ItemData __0,ref bool __result){ if(!StationLimits.Active) return true; __result=Can(__0); return false; }
    static bool NoDisenchant(ref bool __result){ if(!StationLimits.Active) return true; __result=false; return false; }
    static bool NoLegacyMake(){ return !StationLimits.Active; }
    static bool AtStation(Player __0,Recipe __1,ref bool __result){ if(!StationLimits.Active) return true; __result=__0 && MatchesStation(__0.GetCurrentCraftingStation(),__1); return false; }
    /// <summary>
    /// Runs only when the companion found no recipe but the item is salvageable. It supplies a
    /// resource-free placeholder recipe so the salvage UI has something to list.
    /// </summary>
    static void RecipeFallback(ItemDrop.ItemData __0,ref Recipe __result){
        if(!StationLimits.Active || __result || __0==null || !__0.m_dropPrefab || !Can(__0)) return;
        string id=Id(__0)??""; Recipe virtualRecipe;
        // !virtualRecipe also catches a cached recipe that Unity has since destroyed, so it gets
        // rebuilt.
        if(!synthetic.TryGetValue(id,out virtualRecipe) || !virtualRecipe){
            virtualRecipe=ScriptableObject.CreateInstance<Recipe>(); virtualRecipe.name="VUU_Salvage_"+id;
            virtualRecipe.m_item=__0.m_dropPrefab.GetComponent<ItemDrop>(); virtualRecipe.m_resources=new Piece.Requirement[0]; synthetic[id]=virtualRecipe;
        }
        __result=virtualRecipe;
    }
    /// <summary>
    /// Blocks the salvage unless the item is in the given inventory, the player is at the item's
    /// station and Can agrees. Otherwise the companion's salvage runs.
    /// </summary>
    static bool Guard(Player __0,Inventory __1,ItemDrop.ItemData __2,ref bool __result){ if(!StationLimits.Active) return true; if(!__0 || __1==null || !__1.ContainsItem(__2) || !AtItemStation(__0,__2) || !Can(__2)){ __result=false; return false; } return true; }
    /// <summary>
    /// Builds a list of the original's return type and fills it with elements constructed from each
    /// row's item, base and extra. An error leaves whatever was added before it, usually nothing.
    /// </summary>
    static bool Returns(ItemDrop.ItemData __0,MethodBase __originalMethod,ref object __result){
        if(!StationLimits.Active) return true; Type list=((MethodInfo)__originalMethod).ReturnType; var result=(System.Collections.IList)Activator.CreateInstance(list);
        try{ foreach(Row row in Rows(__0)) result.Add(Activator.CreateInstance(list.GetGenericArguments()[0],row.Item,row.Base,row.Extra)); }
        catch(Exception e){ Debug.LogWarning("[VUU] Refund preview unavailable: "+e.Message); }
        __result=result; return false;
    }
    static void Style(){ HideLegacy(); }
    /// <summary>
    /// Switches off the companion's own salvaging mode and hides its tab.
    /// </summary>
    internal static void HideLegacy(){
        if(!StationLimits.Active || api==null) return; AccessTools.Field(api,"salvaging").SetValue(null,false);
        var tab=AccessTools.Field(api,"tab").GetValue(null) as Button; if(tab) tab.gameObject.SetActive(false);
    }
    /// <summary>
    /// Appends the refund note, in one of three languages chosen by BattleElement.Local, only while
    /// the companion's salvaging mode is on.
    /// </summary>
    static void Preview(InventoryGui __0){
        if(!StationLimits.Active || !(bool)AccessTools.Field(api,"salvaging").GetValue(null)) return;
        TMP_Text text=AccessTools.Field(typeof(InventoryGui),"m_recipeDecription").GetValue(__0) as TMP_Text; if(!text) return;
        text.text += "\n\n"+BattleElement.Local("Base return: 50%. Profession talents may recover additional materials. Older items use estimated costs where no investment record exists.",
            "Базовый возврат: 50%. Таланты профессий могут вернуть дополнительные материалы. Для старых предметов без истории расходы оцениваются по рецепту и сохранённым улучшениям.",
            "Базове повернення: 50%. Таланти професій можуть повернути додаткові матеріали. Для старих предметів без історії витрати оцінюються за рецептом і збереженими поліпшеннями.");
    }
    /// <summary>
    /// A missing player or item, an equipped item, or an item in the first inventory row always
    /// counts as in use. A failed companion check counts as not in use and, unlike Chance, does not
    /// set failed.
    /// </summary>
    internal static bool InUse(Player player,ItemDrop.ItemData item){
        if(!player || item==null || player.IsItemEquiped(item) || item.m_equipped || item.m_gridPos.y==0) return true;
        if(api==null || failed) return false;
        try{ return (bool)Call("InUse",player,item); }catch(Exception e){ Debug.LogWarning("[VUU] Optional equipment check unavailable: "+e.Message); return false; }
    }
    /// <summary>
    /// Tells the companion's dismantle and rune hooks about the salvage if those methods exist.
    /// Missing ones are skipped, and errors are only logged.
    /// </summary>
    internal static void NotifySalvaged(Player player,ItemDrop.ItemData item){
        if(api==null || failed) return;
        try{ Type dismantle=OptionalTypes.Find("PathOfValheiman","PassiveTree.Gear.Dismantle"); MethodInfo m=AccessTools.Method(dismantle,"Done"); if(m!=null) m.Invoke(null,new object[]{player,item});
            Type runes=OptionalTypes.Find("PathOfValheiman","PassiveTree.CraftWorkHooks"); m=AccessTools.Method(runes,"Salvaged"); if(m!=null) m.Invoke(null,new object[]{RecipeFor(item),item});
        }catch(Exception e){ Debug.LogWarning("[VUU] Optional salvage notification failed: "+e.Message); }
    }
}
}
