/*
 * Reworks the item comparison panel of an optional inventory UI, but only when that UI's types can
 * be found. Install hooks up to four of its methods through Harmony. Tooltip sections and item
 * tooltips get their resistance rows passed to grouping helpers. Parsed damage-modifier rows have
 * their text split around " VS ". The compare builder is followed by a layout pass that sizes
 * columns from the panel width and stacks rows by measured text height. Private fields are read by
 * name through reflection.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace ValheimUltimateUpgrades
{
 static class ComparisonLayout
 {
  static bool installed;
  internal static void Install()
  {
   // The flag is set once both core types are found, so a missing UI lets later calls retry. It is
   // set before the method lookups, so missing methods never retry.
   if(installed)return;
   Type t=OptionalTypes.Find("SeneaL-UI","SeneaLUI.Inv.CraftView"),c=OptionalTypes.Find("SeneaL-UI","SeneaLUI.Inv.CraftData");
   if(t==null||c==null)return;
   installed=true;
   MethodInfo build=AccessTools.Method(t,"BuildCompare"),parse=AccessTools.Method(c,"Parse");
   if(build==null||parse==null)return;
   Harmony h=new Harmony("local.valheim.ultimateupgrades.comparison");
   Type tips=OptionalTypes.Find("SeneaL-UI","SeneaLUI.Inv.Tips");
   MethodInfo sections=tips==null?null:AccessTools.Method(tips,"Sections");
   MethodInfo forItem=tips==null?null:AccessTools.Method(tips,"ForItem");
   // Each tooltip hook is applied only when found. Sections gets a prefix, so grouping runs on its
   // first argument before the original body.
   if(forItem!=null)h.Patch(forItem,postfix:new HarmonyMethod(typeof(ComparisonLayout),"FinalTotals"));
   if(sections!=null)h.Patch(sections,new HarmonyMethod(typeof(ComparisonLayout),"GroupTotals"));
   h.Patch(build,postfix:new HarmonyMethod(typeof(ComparisonLayout),"Reflow"));
   h.Patch(parse,postfix:new HarmonyMethod(typeof(ComparisonLayout),"Parsed"));
  }
  static void FinalTotals(object __result)
  {
   ResistanceTotals.GroupRows(__result);
   Type loc=OptionalTypes.Find("SeneaL-UI","SeneaLUI.Core.Loc");
   // The static Defense property may be public or not. Without it, rows are grouped but
   // MoveToDefense is skipped.
   var p=loc==null?null:loc.GetProperty("Defense",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static);
   if(p!=null)ResistanceTotals.MoveToDefense(__result,p.GetValue(null,null) as string);
  }
  static void GroupTotals(object __0)
  {
   ResistanceDegreeRows.Group(__0);
   ResistanceTotals.GroupRows(__0);
  }
  static object Field(object instance,string name)
  {
   var f=AccessTools.Field(instance.GetType(),name);
   return f==null?null:f.GetValue(instance);
  }
  /// <summary>
  /// Receives the second and third arguments of Parse. Any that is not an IList is ignored by
  /// Normalize.
  /// </summary>
  static void Parsed(object __1,object __2){Normalize(__1 as IList);Normalize(__2 as IList);}
  static void Normalize(IList rows)
  {
   if(rows==null)return;
   string damage=Localization.instance.Localize("$inventory_dmgmod");
   for(int i=0;i < rows.Count;++i)
   {
    object row=rows[i];if(row==null)continue;
    FieldInfo labelF=AccessTools.Field(row.GetType(),"Label"),valueF=AccessTools.Field(row.GetType(),"Value");
    if(labelF==null||valueF==null)continue;
    string label=labelF.GetValue(row) as string,value=valueF.GetValue(row) as string;
    // Accepts both the raw token and its localized form.
    if(label!="$inventory_dmgmod"&&label!=damage)continue;
    if(string.IsNullOrEmpty(value))continue;
    // Strips rich-text tags, then splits. For example, "<b>Weak</b> VS Strong" becomes "Weak VS
    // Strong", with split 4, label "Strong" and value "Weak". A split below 1 means no separator,
    // or a separator with nothing before it.
    value=Regex.Replace(value,"<[^>]*>","");
    int split=value.IndexOf(" VS ",StringComparison.OrdinalIgnoreCase);if(split < 1)continue;
    string now=value.Substring(split+4).Trim(), after=value.Substring(0,split).Trim();
    if(now.Length==0||after.Length==0)continue;
    labelF.SetValue(row,Localization.instance.Localize(now));
    valueF.SetValue(row,Localization.instance.Localize(after));
    // Writing the row back keeps the change if rows hold boxed structs.
    rows[i]=row;
   }
  }
  static TMP_Text Text(object row,string name){return Field(row,name) as TMP_Text;}
  static void Place(TMP_Text text,float x,float width,float height,TextAlignmentOptions align)
  {
   if(!text)return;
   var r=text.rectTransform;r.anchorMin=r.anchorMax=r.pivot=new Vector2(0,1);r.anchoredPosition=new Vector2(x,0);r.sizeDelta=new Vector2(Mathf.Max(1,width),height);text.alignment=align;text.textWrappingMode=TextWrappingModes.Normal;text.overflowMode=TextOverflowModes.Overflow;
  }
  static float Height(TMP_Text text,float width)
  {
   // Missing or inactive texts count as zero height, so they never enlarge a row.
   if(!text||!text.gameObject.activeSelf)return 0f;
   text.textWrappingMode=TextWrappingModes.Normal;return text.GetPreferredValues(text.text,Mathf.Max(1,width),float.PositiveInfinity).y;
  }
  static void Reflow(object __instance,float __2,ref float __result)
  {
   var rows=Field(__instance,"_cmp") as IList;var head=Field(__instance,"_cmpHead") as RectTransform;var widthValue=Field(__instance,"_detailW");
   if(rows==null||!head||!(widthValue is float))return;
   // Below 200 units the original layout is kept.
   float w=(float)widthValue;if(w < 200f)return;
   // The fractions add up to 1. For w=500 this gives label 160, current 125, arrow 20, value 145
   // and delta 50, so current starts at 160, arrow at 285, value at 305 and delta at 450.
   float labelW=w*0.32f,curW=w*0.25f,arrowW=w*0.04f,valueW=w*0.29f,deltaW=w*0.10f;
   float curX=labelW,arrowX=labelW+curW,valueX=arrowX+arrowW,deltaX=valueX+valueW;
   var stat=Field(__instance,"_cmpStat") as TMP_Text;var now=Field(__instance,"_cmpNow") as TMP_Text;var after=Field(__instance,"_cmpAfter") as TMP_Text;
   // The "after" header spans the value and delta columns, and the header is at least 34 high.
   float headH=Mathf.Max(28f,Mathf.Max(Height(stat,labelW-8),Mathf.Max(Height(now,curW-8),Height(after,valueW+deltaW-8)))) + 6f;
   Place(stat,0,labelW-8,headH,TextAlignmentOptions.TopLeft);Place(now,curX,curW-8,headH,TextAlignmentOptions.TopRight);Place(after,valueX,valueW+deltaW-8,headH,TextAlignmentOptions.TopRight);
   head.sizeDelta=new Vector2(w,headH);var headLine=Field(__instance,"_cmpHeadLine") as RectTransform;if(headLine){headLine.anchorMin=headLine.anchorMax=headLine.pivot=new Vector2(0,1);headLine.anchoredPosition=new Vector2(0,-headH+2);headLine.sizeDelta=new Vector2(w,1);}
   // Rows start below the header, offset by BuildCompare's third argument.
   float y=__2+headH;
   foreach(var row in rows)
   {
    var root=Field(row,"Root") as RectTransform;
    if(!root||!root.gameObject.activeSelf)continue;
    var label=Text(row,"Label");var cur=Text(row,"Cur");var arrow=Text(row,"Arrow");var shown=Text(row,"Value");var delta=Text(row,"Delta");
    // Each row is at least 37 high, and its texts get 8 less.
    float rowH=Mathf.Max(27f,Mathf.Max(Height(label,labelW-8),Mathf.Max(Height(cur,curW-8),Mathf.Max(Height(shown,valueW-8),Height(delta,deltaW-4))))) + 10f;
    root.anchoredPosition=new Vector2(0,-y);root.sizeDelta=new Vector2(w,rowH);
    Place(label,0,labelW-8,rowH-8,TextAlignmentOptions.TopLeft);Place(cur,curX,curW-8,rowH-8,TextAlignmentOptions.TopRight);Place(arrow,arrowX,arrowW,rowH-8,TextAlignmentOptions.Top);Place(shown,valueX,valueW-8,rowH-8,TextAlignmentOptions.TopRight);Place(delta,deltaX,deltaW-4,rowH-8,TextAlignmentOptions.TopRight);
    var line=Field(row,"Line") as Image;if(line){var r=line.rectTransform;r.anchorMin=r.anchorMax=r.pivot=new Vector2(0,1);r.anchoredPosition=new Vector2(0,-rowH+2);r.sizeDelta=new Vector2(w,1);}
    y+=rowH;
   }
   // The returned height becomes the total stacked height plus a 4-unit margin.
   __result=y+4;
  }
 }
}
