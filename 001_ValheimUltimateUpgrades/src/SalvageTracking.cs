/*
 * Records the materials a player spends on an existing item so that later salvage refunds can
 * include them. Selected item-changing methods are patched, both this mod's own and those of an
 * optional companion mod. A Begin prefix snapshots the item's current ledger and the player's
 * inventory counts, a postfix measures what was spent, and a Cleanup finalizer unwinds state if
 * the original throws. Open records form a per-thread stack through current and Parent, so payment
 * hooks that fire inside an operation charge the innermost one. On success, Finish merges the
 * spending into the item's stored record and resaves any chest involved.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace ValheimUltimateUpgrades {
internal static class SalvageTracking {
    /// <summary>
    /// One open operation: the item's ledger before it, the materials charged during it, a snapshot
    /// of the player's bag counts, optional chest and store snapshots, and the record that was open
    /// when it began.
    /// </summary>
    internal sealed class Transaction {
        internal ItemDrop.ItemData Item;
        internal SalvageLedger Before, Spent = new SalvageLedger();
        internal Inventory Bag, TargetBag; internal Container Chest;
        internal Dictionary<string,long> BagBefore; internal string Kind;
        internal string Rune; internal object Store; internal System.Collections.IDictionary StoreBefore;
        internal Transaction Parent;
    }
    /// <summary>
    /// Innermost open record on this thread. Paid and PaidDust add to it, and Cleanup and Finish
    /// pop it back to Parent.
    /// </summary>
    [ThreadStatic] static Transaction current;
    static Type anvil, sockets, enchants, identify;
    /// <summary>
    /// Calls a static method by name. Reflection writes by-ref results back into args, which Legacy
    /// relies on when reading CostOf's outputs.
    /// </summary>
    internal static object Invoke(Type t,string name,params object[] args){ return AccessTools.Method(t,name).Invoke(null,args); }
    /// <summary>
    /// These hooks target this mod's own types, so they can be installed whether or not the
    /// companion is loaded.
    /// </summary>
    internal static void InstallOwn(Harmony h){
        Hook(h,typeof(IdolChance),"Commit","Begin","EndBag");
        Hook(h,typeof(IdolCurse),"Dispel","Begin","EndBag");
    }
    /// <summary>
    /// Throws if any companion type or method is missing, through Hook. The caller catches this and
    /// removes every patch on h. The found types are kept for later reflective calls.
    /// </summary>
    internal static void Install(Harmony h){
        anvil=OptionalTypes.Find("PathOfValheiman","PassiveTree.RunicCraft.Anvil");
        sockets=OptionalTypes.Find("PathOfValheiman","PassiveTree.Loot.ItemSockets");
        enchants=OptionalTypes.Find("PathOfValheiman","PassiveTree.RunicCraft.Enchants");
        identify=OptionalTypes.Find("PathOfValheiman","PassiveTree.Identify");
        Hook(h,enchants,"Apply","Begin","EndBool"); Hook(h,enchants,"Remove","Begin","EndBool");
        Hook(h,OptionalTypes.Find("PathOfValheiman","PassiveTree.RuneChest"),"Craft","Begin","EndBool");
        Hook(h,OptionalTypes.Find("PathOfValheiman","PassiveTree.RunicCraft.Craft"),"Commit","Begin","EndOutcome");
        Hook(h,OptionalTypes.Find("PathOfValheiman","PassiveTree.Identify+RuneTarget"),"Prefix","Begin","EndBag");
        Hook(h,anvil,"Pay",null,"Paid"); Hook(h,anvil,"PayDust",null,"PaidDust");
    }
    /// <summary>
    /// The Cleanup finalizer is attached only together with a prefix, because only Begin pushes a
    /// record. Cleanup returns the exception unchanged, so a failure in the original still
    /// propagates, but current no longer points at an abandoned record.
    /// </summary>
    static void Hook(Harmony h,Type type,string name,string pre,string post){
        var m=AccessTools.Method(type,name); if(m==null) throw new MissingMethodException(type==null?"PoV type":type.FullName,name);
        h.Patch(m, pre==null?null:new HarmonyMethod(typeof(SalvageTracking),pre), post==null?null:new HarmonyMethod(typeof(SalvageTracking),post), null, pre==null?null:new HarmonyMethod(typeof(SalvageTracking),"Cleanup"));
    }
    /// <summary>
    /// Totals stack sizes per item id and skips items without one. For example, stacks of 20 and 5
    /// of the same id give 25. A null inventory gives an empty map.
    /// </summary>
    internal static Dictionary<string,long> Counts(Inventory inventory){
        var result=new Dictionary<string,long>(); if(inventory==null) return result;
        foreach(var item in inventory.GetAllItems()){ string id=SalvageSystem.Id(item); if(string.IsNullOrEmpty(id)) continue; long count; result.TryGetValue(id,out count); result[id]=count+item.m_stack; }
        return result;
    }
    /// <summary>
    /// Any exception here is only logged and leaves __state null, so the matching postfix does
    /// nothing and the operation goes unrecorded.
    /// </summary>
    static void Begin(System.Reflection.MethodBase __originalMethod, object[] __args, out Transaction __state){
        __state=null; if(!StationLimits.Active) return;
        try{
            var record=new Transaction{Parent=current,Kind=__originalMethod.DeclaringType.FullName+"."+__originalMethod.Name};
            // When several arguments share a type, the last one wins.
            foreach(object a in __args){ if(a is ItemDrop.ItemData) record.Item=(ItemDrop.ItemData)a; if(a is Container) record.Chest=(Container)a; if(a is Inventory) record.TargetBag=(Inventory)a; }
            // For IdolChance the item is always taken from the second argument, overriding the
            // scan above.
            if(__originalMethod.DeclaringType==typeof(IdolChance)) record.Item=(ItemDrop.ItemData)__args[1];
            if(record.Kind.Contains("RunicCraft.Craft")){
                // A craft commit pays from the chest's store rather than from the bag. The target
                // item is asked from the anvil, and the store's contents are copied so that
                // EndOutcome can compare them afterwards.
                record.Item=(ItemDrop.ItemData)Invoke(anvil,"Target",record.Chest); Type st=OptionalTypes.Find("PathOfValheiman","PassiveTree.RunicCraft.Anvil+Store");
                record.Store=record.Chest.GetComponent(st); record.StoreBefore=(System.Collections.IDictionary)AccessTools.Method(st,"Copy").Invoke(record.Store,null);
            }
            // With no item, no record is pushed, and the postfixes receive a null state.
            if(record.Item==null) return;
            record.Before=SalvageSystem.Investment(record.Item); record.Bag=Player.m_localPlayer!=null?Player.m_localPlayer.GetInventory():null; record.BagBefore=Counts(record.Bag);
            if(record.Kind.Contains("RuneChest")) record.Rune=(string)__args[2];
            __state=record; current=record;
        }catch(Exception e){ Debug.LogWarning("[VUU] Cannot begin investment record: "+e.Message); }
    }
    static Exception Cleanup(Exception __exception,Transaction __state){ if(__state!=null && current==__state) current=__state.Parent; return __exception; }
    /// <summary>
    /// Skipped while a store is being tracked, because EndOutcome already counts the drop in store
    /// contents. Counting both would charge the payment twice.
    /// </summary>
    static void Paid(object[] __args,bool __result){ if(current==null || current.Store!=null) return; if(__result) current.Spent.Add((string)__args[3],(int)__args[4]); }
    /// <summary>
    /// Each payment row is read as a tuple: Item1 is the item id and Item2 is the count. Skipped
    /// while a store is being tracked, as Paid is.
    /// </summary>
    static void PaidDust(object[] __args,bool __result){ if(current==null || current.Store!=null || !__result) return; foreach(object row in (System.Collections.IEnumerable)__args[2]) current.Spent.Add((string)row.GetType().GetField("Item1").GetValue(row),(int)row.GetType().GetField("Item2").GetValue(row)); }
    /// <summary>
    /// A successful rune operation charges exactly one of the rune passed to Begin.
    /// </summary>
    static void EndBool(Transaction __state,bool __result){ if(__state==null) return; if(__result && __state.Rune!=null) __state.Spent.Add(__state.Rune,1); Finish(__state,__result); }
    static void EndOutcome(Transaction __state,object __result){ if(__state==null) return; bool done=__result!=null && (bool)AccessTools.Field(__result.GetType(),"Done").GetValue(__result);
        // Spent equals the store count before minus the count after, with missing keys counted as
        // 0. For example, 5 before and 2 after charges 3. Keys that appear only after are ignored.
        if(done && __state.Store!=null){ var after=(System.Collections.IDictionary)AccessTools.Method(__state.Store.GetType(),"Copy").Invoke(__state.Store,null); foreach(System.Collections.DictionaryEntry e in __state.StoreBefore){ long now=after.Contains(e.Key)?Convert.ToInt64(after[e.Key]):0; __state.Spent.Add((string)e.Key,Convert.ToInt64(e.Value)-now); } AddBagDifference(__state);} Finish(__state,done); }
    /// <summary>
    /// There is no result to check here, so success means that something was actually spent.
    /// </summary>
    static void EndBag(Transaction __state){ if(__state==null) return; AddBagDifference(__state); Finish(__state,__state.Spent.Paid.Count>0); }
    /// <summary>
    /// Only decreases are charged. The item's own id is excluded, so moving or consuming the item
    /// itself is not billed to it. For example, 10 of an id before and 7 after adds 3.
    /// </summary>
    static void AddBagDifference(Transaction t){ var after=Counts(t.Bag); foreach(var b in t.BagBefore){ long now; after.TryGetValue(b.Key,out now); if(b.Value>now && b.Key!=SalvageSystem.Id(t.Item)) t.Spent.Add(b.Key,b.Value-now); } }
    static void Finish(Transaction t,bool success) {
        try {
            // The spending is merged onto the ledger captured before the operation, and the result
            // overwrites the item's stored record.
            if(!success || t.Spent.Paid.Count==0) return; var final=SalvageLedger.Commit(t.Before,true,t.Spent.Paid); t.Item.m_customData[SalvageLedger.Key]=final.Encode();
            if(t.TargetBag!=null) Invoke(identify,"Saved",t.TargetBag);
            // Marks the chest inventory changed through reflection. If this client owns the chest,
            // it writes the serialized inventory to the chest's ZDO so the updated custom data
            // persists.
            if(t.Chest){ var bag=t.Chest.GetInventory(); AccessTools.Method(typeof(Inventory),"Changed").Invoke(bag,new object[]{false,false}); var zn=t.Chest.GetComponent<ZNetView>();
                if(zn && zn.IsOwner()){ var p=new ZPackage(); bag.Save(p); zn.GetZDO().Set(ZDOVars.s_items,p.GetArray()); } }
        } catch(Exception e){ Debug.LogError("[VUU] Investment recording failed: "+e); } finally { if(current==t) current=t.Parent; }
    }
    /// <summary>
    /// Estimates upgrade costs for items that have no stored record: one punch per socket of a
    /// recognised kind, one of each socketed gem, and the dust cost of the current enchant. It does
    /// nothing without the companion's socket type.
    /// </summary>
    internal static void Legacy(ItemDrop.ItemData item,SalvageLedger ledger){ if(sockets==null) return;
        string pattern=(string)Invoke(sockets,"Kinds",item); Dictionary<char,string> costs=new Dictionary<char,string>();
        // Only punch ids for which the companion reports a non-zero kind character take part in
        // the mapping.
        foreach(string id in new[]{"PT_CorruptedPunch","PT_DivinePunch","PT_RunicPunch"}){ char p=(char)Invoke(sockets,"KindOfPunch",id); if(p!='\0') costs[p]=id; }
        foreach(char c in pattern) if(costs.TryGetValue(c,out string id2)) ledger.Add(id2,1);
        foreach(string gem in (string[])Invoke(sockets,"Contents",item)) if(!string.IsNullOrEmpty(gem)) ledger.Add(gem,1);
        object eff=Invoke(enchants,"Of",item); if(eff!=null){ string label=(string)eff.GetType().GetField("Item2").GetValue(eff); string[] labels=(string[])AccessTools.Field(enchants,"Labels").GetValue(null); int index=Array.IndexOf(labels,label);
            // CostOf writes its two dust amounts back into args[1] and args[2].
            if(index>=0){ var args=new object[]{index,0,0}; Invoke(enchants,"CostOf",args); ledger.Add("PT_AzuriteDust",(int)args[1]); ledger.Add("PT_DivineAzuriteDust",(int)args[2]); } }
    }
}
}
