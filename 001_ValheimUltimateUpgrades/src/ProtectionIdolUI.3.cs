/*
 * Drives an overlay window for idol upgrades that can only open while ProtectionIdols.AtForge()
 * reports true. Update polls on unscaled-time timers: it probes the interface setting every
 * second, refreshes recipes every 10 seconds and re-attaches the launch button every second. When
 * the detected interface changes, it tears down the modal and launch button so they are rebuilt in
 * the new style. The launch button sits in one of three places: a tab strip found by scanning for
 * sibling objects tab0..tab7 plus tabline, the native crafting panel reached by reflection, or a
 * floating overlay canvas. Box, Position, Text and Button build every widget with top-left
 * anchoring in 1920x1080 reference units, while Fit and FitVanillaDetails rescale and reflow what
 * Render produces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace ValheimUltimateUpgrades
{
    public partial class ProtectionIdolUI : MonoBehaviour
    {
        /// <summary>
        /// Static so other code can test it without an instance; OpenWindow sets it, and Close and
        /// OnDestroy clear it.
        /// </summary>
        public static bool Open;
        /// <summary>
        /// Assigned in Awake and cleared in OnDestroy only if it still points at this object.
        /// </summary>
        internal static ProtectionIdolUI Instance;
        /// <summary>
        /// launch is re-parented by rebuilding, never moved: it lives on the overlay canvas, the
        /// tab strip or the native crafting panel, depending on AttachStationButton.
        /// </summary>
        GameObject canvas, modal, launch, underline, damagePicker;
        /// <summary>
        /// CloseDamagePicker writes pickerScrollWasEnabled back onto this scroll rect and then
        /// drops the reference.
        /// </summary>
        ScrollRect pickerParentScroll;
        bool pickerScrollWasEnabled;
        /// <summary>
        /// stationTabRoot is the parent of the tab0..tab7 strip in non-vanilla mode; vanillaRoot is
        /// InventoryGui's m_crafting rect, kept only while that rect is active.
        /// </summary>
        RectTransform stationTabRoot,vanillaRoot;
        ProtectionInterface currentInterface; TMP_FontAsset uiFont;
        /// <summary>
        /// choices holds one slot index in battle mode, otherwise one entry per
        /// ProtectionRules.Slots[tier] element; blood starts true, and only SourceChoice toggles
        /// it.
        /// </summary>
        ItemDrop.ItemData selected; int[] choices=new int[1]; int tier, filter; bool confirm, battle, blood=true;
        /// <summary>
        /// Only CanvasGroups this class added itself are listed here, so underlines that already
        /// had a group are never faded or destroyed.
        /// </summary>
        readonly List<CanvasGroup> hiddenUnderlines=new List<CanvasGroup>();
        readonly Color gold=new Color(.84f,.7f,.43f,1), ink=new Color(.095f,.077f,.055f,1), muted=new Color(.64f,.59f,.48f,1);
        /// <summary>
        /// stationState is a "name:level" key used to detect when the crafting station or its level
        /// changes.
        /// </summary>
        string message="", query="", stationState="";
        /// <summary>
        /// Next-due times in Time.unscaledTime, so the polling keeps running when timeScale is
        /// zero.
        /// </summary>
        float nextRecipes, nextStationButton, nextInterfaceProbe;
        ProtectionInterface detectedInterface;
        /// <summary>
        /// Last value of L10n.Language seen; Update compares it every frame to detect a language
        /// switch.
        /// </summary>
        string languageRussian;
        Transform panel, listContent, details;
        bool fusionHelp;
        /// <summary>
        /// Item whose details were last laid out; FitVanillaDetails keeps the scroll offset only
        /// while the same reference is shown.
        /// </summary>
        ItemDrop.ItemData lastDetailsItem;

        /// <summary>
        /// Caches the current language and calls L10n.Words once before the first Update
        /// comparison.
        /// </summary>
        void Awake(){Instance=this;languageRussian=L10n.Language;L10n.Words();}
        void Update()
        {
            // The interface probe runs at most once per second.
            if(Time.unscaledTime>=nextInterfaceProbe)
            {
                nextInterfaceProbe=Time.unscaledTime+1f;L10n.PatchSettings();
                // A missing config entry is treated as the vanilla interface.
                detectedInterface=ProtectionIdols.Interface==null?ProtectionInterface.Vanilla:(ProtectionInterface)ProtectionIdols.Interface.Value;
                // SeneaLUI is chosen but no active tab strip exists while the inventory is
                // visible, so the code falls back to vanilla placement.
                if(detectedInterface==ProtectionInterface.SeneaLUI&&InventoryGui.IsVisible()&&!FindActiveSeneaPanel())detectedInterface=ProtectionInterface.Vanilla;
            }
            // A language change relabels the launch tab and redraws an open window in place.
            if(languageRussian!=L10n.Language)
            { languageRussian=L10n.Language;L10n.Words();if(launch)FitTabLabel();if(Open)Render(); }
            // Switching interface closes and destroys the modal and launch button and resets the
            // font; nextStationButton=0 makes the re-attach below run in this same frame.
            if(detectedInterface!=currentInterface)
            {
                Close();
                if(modal){Destroy(modal);modal=null;panel=details=listContent=null;}
                if(launch){Destroy(launch);launch=null;}
                stationTabRoot=null;vanillaRoot=null;underline=null;uiFont=TMP_Settings.defaultFontAsset;
                currentInterface=detectedInterface;nextStationButton=0;
            }
            // Recipes are re-registered every 10 seconds of unscaled time.
            if (Time.unscaledTime>=nextRecipes){nextRecipes=Time.unscaledTime+10f;ProtectionIdols.Recipes();}
            bool forge=ProtectionIdols.AtForge();
            // Leaving the station closes the window; the canvas is built lazily the first time the
            // player is at one.
            if(!forge&&Open)Close();
            if(!canvas&&forge)Build();
            if(forge&&Time.unscaledTime>=nextStationButton)
            {
                // Re-attaching every second rediscovers tab strips or panels that appear or
                // disappear with the game UI.
                nextStationButton=Time.unscaledTime+1f;AttachStationButton();
                // For example, a station named S at level 2 gives the key "S:2".
                CraftingStation station=Player.m_localPlayer.GetCurrentCraftingStation();string state=station.name+":"+station.GetLevel(true);
                // A changed station or level invalidates any pending confirmation, so an open
                // window is re-rendered with confirm cleared.
                if(state!=stationState){stationState=state;if(Open){confirm=false;Render();}}
            }
            // The launch button is hidden whenever the player is not at a station.
            if(launch)launch.SetActive(forge);
            if(forge&&Input.GetKeyDown(KeyCode.F8)){if(Open)Close();else OpenWindow();}
            // With the damage picker open, the first Escape closes only the picker, and a second
            // Escape closes the window.
            if(Open&&Input.GetKeyDown(KeyCode.Escape)){if(damagePicker)CloseDamagePicker();else Close();}
            // A click inside the native crafting panel that misses both the modal and the launch
            // button closes the window, handing control back to the native panel; all three tests
            // use vanillaRoot's camera.
            if(Open&&vanillaRoot&&modal&&Input.GetMouseButtonDown(0)&&RectTransformUtility.RectangleContainsScreenPoint(vanillaRoot,Input.mousePosition,CameraFor(vanillaRoot))
               &&!RectTransformUtility.RectangleContainsScreenPoint(modal.GetComponent<RectTransform>(),Input.mousePosition,CameraFor(vanillaRoot))
               &&(!launch||!RectTransformUtility.RectangleContainsScreenPoint(launch.GetComponent<RectTransform>(),Input.mousePosition,CameraFor(vanillaRoot))))Close();
            // A click on any visible tab0..tab7 of the strip closes the window, so the native tab
            // takes over.
            if(Open&&stationTabRoot&&Input.GetMouseButtonDown(0))
                for(int i=0;i<8;i++)
                {
                    RectTransform tab=stationTabRoot.Find("tab"+i) as RectTransform;
                    if(tab&&tab.gameObject.activeInHierarchy&&RectTransformUtility.RectangleContainsScreenPoint(tab,Input.mousePosition,CameraFor(tab))){Close();break;}
                }
        }
        /// <summary>
        /// RectTransformUtility needs a null camera for overlay canvases and the canvas worldCamera
        /// for every other render mode.
        /// </summary>
        Camera CameraFor(Transform t){Canvas c=t.GetComponentInParent<Canvas>();return c&&c.renderMode!=RenderMode.ScreenSpaceOverlay?c.worldCamera:null;}
        void LateUpdate()
        {
            // Runs after Update each frame, so the window closes as soon as its host panel is
            // deactivated.
            if(!Open||!modal)return;
            if(vanillaRoot&&!vanillaRoot.gameObject.activeInHierarchy){Close();return;}
            if(stationTabRoot&&!stationTabRoot.gameObject.activeInHierarchy){Close();return;}
            // Moving the modal and launch button to the end of their parent's children every frame
            // keeps them drawn above siblings.
            modal.transform.SetAsLastSibling();
            if(launch)launch.transform.SetAsLastSibling();
            if(stationTabRoot)
                for(int i=0;i<8;i++)
                {
                    // Native tab underlines, the child named u under each tab, are hidden while
                    // open by adding a CanvasGroup and zeroing its alpha each frame.
                    Transform line=stationTabRoot.Find("tab"+i+"/u");
                    if(!line)continue;
                    CanvasGroup group=line.GetComponent<CanvasGroup>();
                    if(!group){group=line.gameObject.AddComponent<CanvasGroup>();hiddenUnderlines.Add(group);}
                    if(hiddenUnderlines.Contains(group))group.alpha=0f;
                }
            Fit();
        }
        /// <summary>
        /// Closes first so borrowed underline groups are restored, then destroys every object this
        /// class created.
        /// </summary>
        void OnDestroy(){Close();if(Instance==this)Instance=null;Open=false;if(launch)Destroy(launch);if(modal)Destroy(modal);if(canvas)Destroy(canvas);}

        void Build()
        {
            // The canvas survives scene loads through DontDestroyOnLoad, so Build runs only while
            // canvas is null.
            canvas=new GameObject("VUU Protection UI",typeof(RectTransform),typeof(Canvas),typeof(CanvasScaler),typeof(GraphicRaycaster));
            DontDestroyOnLoad(canvas);
            // Sorting order 32760 is near the top of the allowed range, so this overlay draws
            // above other canvases.
            Canvas current=canvas.GetComponent<Canvas>();current.renderMode=RenderMode.ScreenSpaceOverlay;current.sortingOrder=32760;
            // Every Rect given to Box and Button is in 1920x1080 reference pixels; the fallback
            // button at x 720 with width 480 is centred on 960.
            CanvasScaler scaler=canvas.GetComponent<CanvasScaler>();scaler.uiScaleMode=CanvasScaler.ScaleMode.ScaleWithScreenSize;scaler.referenceResolution=new Vector2(1920,1080);
            uiFont=TMP_Settings.defaultFontAsset;
            launch=Button(canvas.transform,"Protection (Защита) [F8]",new Rect(720,25,480,45),OpenWindow).gameObject;
            AttachStationButton();
        }
        /// <summary>
        /// Returns the parent of the first active object named tab0..tab7 that also has tab0, tab1
        /// and tabline siblings. FindObjectsOfTypeAll also returns inactive objects, hence the
        /// activeInHierarchy test.
        /// </summary>
        RectTransform FindActiveSeneaPanel()
        {
            foreach(RectTransform panel in Resources.FindObjectsOfTypeAll<RectTransform>())
                if(panel.name.Length==4&&panel.name.StartsWith("tab",StringComparison.Ordinal)&&panel.name[3]>='0'&&panel.name[3]<='7'
                   &&panel.gameObject.activeInHierarchy&&panel.parent&&panel.parent.Find("tab0")&&panel.parent.Find("tab1")&&panel.parent.Find("tabline"))return panel.parent as RectTransform;
            return null;
        }
        /// <summary>
        /// Vanilla mode delegates to AttachVanillaButton; otherwise the button attaches to a tab
        /// strip, or floats on the overlay canvas when no strip is found.
        /// </summary>
        void AttachStationButton()
        {
            if(!canvas)return;
            if(currentInterface==ProtectionInterface.Vanilla){AttachVanillaButton();return;}
            // A cached strip that went inactive is dropped so the search below runs again.
            if(stationTabRoot&&!stationTabRoot.gameObject.activeInHierarchy)stationTabRoot=null;
            if(!stationTabRoot)
                foreach(RectTransform panel in Resources.FindObjectsOfTypeAll<RectTransform>())
                    if(panel.name.Length==4&&panel.name.StartsWith("tab",StringComparison.Ordinal)&&panel.name[3]>='0'&&panel.name[3]<='7'
                       &&panel.gameObject.activeInHierarchy&&panel.parent&&panel.parent.Find("tab0")&&panel.parent.Find("tab1")&&panel.parent.Find("tabline"))
                    {
                        stationTabRoot=panel.parent as RectTransform;
                        TextMeshProUGUI source=panel.GetComponentInChildren<TextMeshProUGUI>(true);
                        // The first matching tab ends the search either way; its text font is
                        // borrowed only when the tab has a TextMeshProUGUI.
                        if(!source)break;uiFont=source.font;break;
                    }
            if(!stationTabRoot)
            {
                // Without a strip, the floating overlay button is kept or recreated.
                if(!launch)launch=Button(canvas.transform,"Protection (Защита) [F8]",new Rect(720,25,480,45),OpenWindow).gameObject;
                return;
            }
            // A launch button parented anywhere other than the strip, for example the overlay
            // fallback, is replaced by a tab-shaped one.
            if(!launch||launch.transform.parent!=stationTabRoot)
            {
                if(launch)Destroy(launch);
                launch=Button(stationTabRoot,"IDOLS\n(ИДОЛЫ)",new Rect(0,0,150,36),OpenWindow).gameObject;
                launch.name="VUU_ProtectionTab";FitTabLabel();
                launch.GetComponent<Image>().color=Color.clear;
                // Transparent background plus a 2-unit gold line at y 35, visible only while the
                // window is open.
                underline=Box(launch.transform,new Rect(0,35,150,2),gold);underline.GetComponent<Image>().raycastTarget=false;underline.SetActive(Open);
            }
            float x=0,y=0;
            // x becomes the right edge of the furthest active tab, and y the vertical offset of
            // the last active tab in index order. Tabs at x 0, 150 and 300 with width 150 give
            // x=450, so the button lands at 458.
            for(int i=0;i<8;i++)
            {
                RectTransform tab=stationTabRoot.Find("tab"+i) as RectTransform;
                if(tab&&tab.gameObject.activeSelf){x=Mathf.Max(x,tab.anchoredPosition.x+tab.rect.width);y=-tab.anchoredPosition.y;}
            }
            Position(launch,new Rect(x+8,y,150,36));
        }
        /// <summary>
        /// Replaces the two-line constructor label with a single localized word, autosized between
        /// 8 and 15 without wrapping and stretched to the button minus 3/1-unit insets.
        /// </summary>
        void FitTabLabel()
        {
            TextMeshProUGUI label=launch.GetComponentInChildren<TextMeshProUGUI>();
            label.text=L10n.Text(L10n.Choose("IDOLS","ИДОЛЫ"));label.enableAutoSizing=true;
            label.fontSizeMin=8;label.fontSizeMax=15;label.textWrappingMode=TextWrappingModes.NoWrap;
            label.overflowMode=TextOverflowModes.Overflow;label.alignment=TextAlignmentOptions.Center;
            label.margin=Vector4.zero;label.lineSpacing=0;label.paragraphSpacing=0;label.characterSpacing=0;
            RectTransform rt=label.rectTransform;rt.anchorMin=Vector2.zero;rt.anchorMax=Vector2.one;rt.offsetMin=new Vector2(3,1);rt.offsetMax=new Vector2(-3,-1);
        }
        /// <summary>
        /// Private InventoryGui fields are read via AccessTools; when the crafting panel is
        /// inactive, the button goes on the overlay canvas instead.
        /// </summary>
        void AttachVanillaButton()
        {
            InventoryGui gui=InventoryGui.instance;
            if(!gui)return;
            RectTransform native=AccessTools.Field(typeof(InventoryGui),"m_crafting").GetValue(gui) as RectTransform;
            Button nativeButton=AccessTools.Field(typeof(InventoryGui),"m_tabUpgrade").GetValue(gui) as Button;
            vanillaRoot=native&&native.gameObject.activeInHierarchy?native:null;
            Transform parent=vanillaRoot?vanillaRoot:canvas.transform;
            // An existing button on the right parent is only repositioned and raised, rather than
            // rebuilt every second.
            if(launch&&launch.transform.parent==parent){PositionVanillaTab(nativeButton);launch.transform.SetAsLastSibling();return;}
            if(launch)Destroy(launch);
            // Font, sprite and colour transitions are copied from the native upgrade tab so the
            // button matches it.
            if(nativeButton){TMP_Text source=nativeButton.GetComponentInChildren<TMP_Text>(true);if(source)uiFont=source.font;}
            launch=Button(parent,"IDOLS\n(ИДОЛЫ)",new Rect(0,0,180,42),OpenWindow).gameObject;
            launch.name="VUU_VanillaProtection";FitTabLabel();
            if(nativeButton)
            {
                Image source=nativeButton.targetGraphic as Image,target=launch.GetComponent<Image>();
                if(source){target.sprite=source.sprite;target.type=source.type;target.color=source.color;}
                launch.GetComponent<Button>().colors=nativeButton.colors;
            }
            RectTransform l=launch.GetComponent<RectTransform>();
            // This top-right placement applies only until PositionVanillaTab overrides it, which
            // happens when both vanillaRoot and the native tab exist.
            l.anchorMin=l.anchorMax=new Vector2(1,1);l.pivot=new Vector2(1,1);
            l.anchoredPosition=parent==native?new Vector2(-12,-70):new Vector2(-30,-25);
            PositionVanillaTab(nativeButton);
            launch.transform.SetAsLastSibling();
        }
        /// <summary>
        /// GetWorldCorners returns bottom-left, top-left, top-right, bottom-right, so bl holds the
        /// native tab's top-left, br its top-right and tr its bottom-left, all in vanillaRoot local
        /// space.
        /// </summary>
        void PositionVanillaTab(Button source)
        {
            if(!vanillaRoot||!source||!launch)return;
            Vector3[] corners=new Vector3[4];source.GetComponent<RectTransform>().GetWorldCorners(corners);
            Vector3 bl=vanillaRoot.InverseTransformPoint(corners[1]), br=vanillaRoot.InverseTransformPoint(corners[2]), tr=vanillaRoot.InverseTransformPoint(corners[0]);
            RectTransform l=launch.GetComponent<RectTransform>();
            l.anchorMin=l.anchorMax=new Vector2(0,1);l.pivot=new Vector2(.5f,0);
            // Subtracting rect.xMin and yMax turns local coordinates into offsets from a top-left
            // anchor. With a tab top-left at (-200,300), top-right at (-50,300), bottom-left at
            // (-200,260) and a root with xMin -400 and yMax 400, this gives position (275,-94) and
            // size 150x40, with the button's bottom centre 6 units above the tab.
            l.anchoredPosition=new Vector2((bl.x+br.x)/2-vanillaRoot.rect.xMin,bl.y-vanillaRoot.rect.yMax+6f);
            l.sizeDelta=new Vector2(br.x-bl.x,bl.y-tr.y);
        }

        void OpenWindow()
        {
            // Refuses to open away from a station or while ProtectionIdols.Busy() is true; battle
            // and blood keep their values from the last session.
            if(!ProtectionIdols.AtForge()||ProtectionIdols.Busy())return;
            if(!canvas)Build();
            AttachStationButton();
            Open=true;confirm=false;message="";query="";filter=0;
            // Preselects the first inventory item that is Eligible, has quality 4 or more and is
            // not bound; the result is null when none qualifies.
            selected=Player.m_localPlayer.GetInventory().GetAllItems().FirstOrDefault(x=>ProtectionIdols.Eligible(x)&&x.m_quality>=4&&!ProtectionIdols.AnyBound(x));
            // Picks the first tier 0..7 with idols in stock that the current station can use;
            // FirstOrDefault yields 0 when none matches.
            tier=Enumerable.Range(0,8).FirstOrDefault(x=>Count(x)>0&&ProtectionIdols.CanUseIdol(Player.m_localPlayer.GetCurrentCraftingStation(),x));
            // Three slots for the tier give choices {0,1,2}; battle mode uses a single slot.
            choices=battle?new int[1]:Enumerable.Range(0,ProtectionRules.Slots[tier].Length).ToArray();
            Render();
        }
        /// <summary>
        /// Restores underline alpha and removes only the groups added in LateUpdate; the modal is
        /// hidden rather than destroyed, so reopening reuses it.
        /// </summary>
        void Close()
        {
            CloseDamagePicker();
            foreach(CanvasGroup group in hiddenUnderlines)if(group){group.alpha=1f;Destroy(group);}
            hiddenUnderlines.Clear();
            Open=false;confirm=false;if(modal)modal.SetActive(false);if(underline)underline.SetActive(false);
        }
        GameObject Box(Transform parent,Rect r,Color color)
        {
            GameObject g=new GameObject("Panel",typeof(RectTransform),typeof(Image));
            g.transform.SetParent(parent,false);Position(g,r);g.GetComponent<Image>().color=color;return g;
        }
        /// <summary>
        /// Anchor and pivot are set to top-left and r.y is measured downward, so y 25 places the
        /// top edge 25 units below the parent's top.
        /// </summary>
        void Position(GameObject go,Rect r)
        {
            RectTransform rt=go.GetComponent<RectTransform>();rt.anchorMin=rt.anchorMax=new Vector2(0,1);rt.pivot=new Vector2(0,1);rt.anchoredPosition=new Vector2(r.x,-r.y);rt.sizeDelta=new Vector2(r.width,r.height);
        }
        /// <summary>
        /// Font fallback chain: cached font, then the native upgrade-tab label, then the first text
        /// found in InventoryGui, then the TextMeshPro default.
        /// </summary>
        TMP_FontAsset ResolveUIFont()
        {
            if(uiFont)return uiFont;
            Button source=NativeSource(false);
            TMP_Text native=source?source.GetComponentInChildren<TMP_Text>(true):null;
            if(native&&native.font)uiFont=native.font;
            if(!uiFont&&InventoryGui.instance)
                foreach(TMP_Text text in InventoryGui.instance.GetComponentsInChildren<TMP_Text>(true))
                    if(text.font){uiFont=text.font;break;}
            if(!uiFont)uiFont=TMP_Settings.defaultFontAsset;
            return uiFont;
        }
        TextMeshProUGUI Text(Transform parent,string value,Rect r,float size)
        {
            // The object stays inactive until it is fully configured and is activated at the end.
            GameObject go=new GameObject("Text",typeof(RectTransform));go.SetActive(false);go.transform.SetParent(parent,false);Position(go,r);
            TextMeshProUGUI text=go.AddComponent<TextMeshProUGUI>();text.font=ResolveUIFont();
            // In vanilla mode, text inside the details pane is enlarged 1.55x; other interfaces
            // use max(18, 1.2·size), so 15 becomes 18 and 20 becomes 24.
            text.fontSize=size*(currentInterface==ProtectionInterface.Vanilla&&details&&parent.IsChildOf(details)?1.55f:1f);
            if(currentInterface!=ProtectionInterface.Vanilla)text.fontSize=Mathf.Max(18f,size*1.2f);
            // Rich text is off, so tags in the text show literally.
            text.color=gold;text.text=L10n.Text(value);text.richText=false;text.raycastTarget=false;
            text.overflowMode=currentInterface==ProtectionInterface.Vanilla?TextOverflowModes.Overflow:TextOverflowModes.Ellipsis;
            if(currentInterface==ProtectionInterface.Vanilla)text.textWrappingMode=TextWrappingModes.Normal;
            if(currentInterface==ProtectionInterface.Vanilla)
            {
                // In vanilla mode, the font, material and colour of the native upgrade tab's label
                // override the ones set above.
                Button button=NativeSource(false);TMP_Text native=button?button.GetComponentInChildren<TMP_Text>(true):null;
                if(native){text.font=native.font;text.fontSharedMaterial=native.fontSharedMaterial;text.color=native.color;}
            }
            go.SetActive(true);
            return text;
        }
        Button Button(Transform parent,string label,Rect r,UnityEngine.Events.UnityAction action)
        {
            GameObject go=Box(parent,r,new Color(.18f,.15f,.1f,1f));
            if(currentInterface!=ProtectionInterface.Vanilla)IdolSkin.Frame(go,new Color(.46f,.37f,.2f,1));
            Button b=go.AddComponent<Button>();b.targetGraphic=go.GetComponent<Image>();ColorBlock colors=b.colors;colors.highlightedColor=new Color(1.3f,1.2f,.9f,1);colors.pressedColor=new Color(.8f,.7f,.5f,1);colors.disabledColor=new Color(.5f,.5f,.5f,.65f);b.colors=colors;b.onClick.AddListener(action);
            // The label is inset 6 units horizontally and 2 vertically, with size 15 for buttons
            // under 40 units tall and 18 otherwise.
            TextMeshProUGUI l=Text(go.transform,label,new Rect(6,2,r.width-12,r.height-4),r.height<40?15:18);l.alignment=TextAlignmentOptions.Center;
            // In vanilla mode, the native tab's sprite, colour block and label style replace the
            // dark box set above.
            if(currentInterface==ProtectionInterface.Vanilla)NativeButton(b,false);
            return b;
        }
        void Icon(Transform parent,ItemDrop.ItemData item,Rect r)
        {
            // A null item leaves an empty frame; an icon is inset 4 units on every side and keeps
            // its aspect ratio.
            GameObject frame=Box(parent,r,new Color(.1f,.085f,.06f,1f));
            if(currentInterface!=ProtectionInterface.Vanilla)IdolSkin.Frame(frame,new Color(.46f,.37f,.2f,1));
            if(item!=null)
            {
                Image image=Box(frame.transform,new Rect(4,4,r.width-8,r.height-8),Color.white).GetComponent<Image>();
                image.sprite=item.GetIcon();image.preserveAspect=true;image.raycastTarget=false;
            }
        }
        /// <summary>
        /// The idol id comes from the battle or protection table for slot n, combined with the
        /// blood flag.
        /// </summary>
        string CurrentIdol(int n)=>IdolChance.Id(battle?BattleIdols.Idol(n):ProtectionRules.Idol(n),blood);
        /// <summary>
        /// Switching mode resets choices the same way OpenWindow does and clears any pending
        /// confirmation.
        /// </summary>
        void SetBattle(bool value){battle=value;confirm=false;message="";choices=battle?new int[1]:Enumerable.Range(0,ProtectionRules.Slots[tier].Length).ToArray();Render();}
        string ItemName(ItemDrop.ItemData item)=>L10n.Text(Localization.instance.Localize(item.m_shared.m_name));
        string Local(string token)=>Localization.instance.Localize(token);
        /// <summary>
        /// Protection names come from a token built from the lower-cased type string, so a type
        /// string Fire becomes $inventory_fire.
        /// </summary>
        string Damage(int n)
        {
            if(battle)return Local(BattleIdols.Tokens[n]);
            return Local("$inventory_"+ProtectionRules.Types[n].ToLowerInvariant());
        }
        /// <summary>
        /// Maps 5, 1 and 7 to their resistance tokens; every other value maps to the normal token.
        /// </summary>
        string Degree(int n)=>Local(n==5?"$inventory_veryresistant":n==1?"$inventory_resistant":n==7?"$inventory_slightlyresistant":"$inventory_normal");

        /// <summary>
        /// Vanilla mode, except for the window named VUU_IdolFusion, scales a 1070-wide design to
        /// the modal width and stretches the height to match. A 535x500 modal gives scale 0.5 and
        /// height 1000, a close button at y -935 and a details viewport 786 tall.
        /// </summary>
        void Fit()
        {
            if(!modal||!panel)return;
            RectTransform m=modal.GetComponent<RectTransform>();
            if(currentInterface==ProtectionInterface.Vanilla&&modal.name!="VUU_IdolFusion")
            {
                float scale=Mathf.Max(.1f,m.rect.width/1070f), height=m.rect.height/scale;
                panel.localScale=Vector3.one*scale;
                panel.GetComponent<RectTransform>().sizeDelta=new Vector2(1070f,height);
                foreach(string name in new[]{"VanillaSidebar","VanillaMain"})
                {
                    RectTransform rt=panel.Find(name) as RectTransform;
                    if(rt)rt.sizeDelta=new Vector2(rt.sizeDelta.x,height);
                }
                RectTransform close=panel.Find("VanillaClose") as RectTransform;
                if(close)close.anchoredPosition=new Vector2(8f,-Mathf.Max(0f,height-65f));
                RectTransform details=panel.Find("VanillaDetailsViewport") as RectTransform;
                if(details)details.sizeDelta=new Vector2(825f,Mathf.Max(1f,height-214f));
                return;
            }
            // Other layouts scale uniformly to fit 940x900; an 1880x900 modal gives min(2,1)=1.
            // The 0.1 floor keeps the scale from collapsing to zero.
            panel.localScale=Vector3.one*Mathf.Max(.1f,Mathf.Min(m.rect.width/940f,m.rect.height/900f));
        }

        /// <summary>
        /// true selects InventoryGui's craft button and false its upgrade tab; the result is null
        /// when no InventoryGui exists.
        /// </summary>
        UnityEngine.UI.Button NativeSource(bool action)
        {
            InventoryGui gui=InventoryGui.instance;
            if(!gui)return null;
            return AccessTools.Field(typeof(InventoryGui),action?"m_craftButton":"m_tabUpgrade").GetValue(gui) as Button;
        }
        void NativeButton(Button button,bool action)
        {
            Button source=NativeSource(action);if(!source)return;
            Image src=source.targetGraphic as Image,dst=button.targetGraphic as Image;
            if(src&&dst){dst.sprite=src.sprite;dst.type=src.type;dst.color=src.color;}
            button.colors=source.colors;
            TMP_Text srcText=source.GetComponentInChildren<TMP_Text>(true),dstText=button.GetComponentInChildren<TMP_Text>(true);
            if(srcText&&dstText){dstText.font=srcText.font;dstText.fontSharedMaterial=srcText.fontSharedMaterial;dstText.color=srcText.color;}
        }
        /// <summary>
        /// Full-width 940x40 search bar at the panel's top-left.
        /// </summary>
        void Search()=>CreateSearch(new Rect(0,0,940,40),"Search item… (Поиск предмета…)");
        void CreateSearch(Rect rect,string hint)
        {
            GameObject go=Box(panel,rect,new Color(.055f,.045f,.035f,1f));
            // The object stays inactive while TMP_InputField is wired up, and the RectMask2D text
            // area clips typed text to a 12-unit horizontal inset.
            go.name="VUU_ItemSearch";go.SetActive(false);
            if(currentInterface!=ProtectionInterface.Vanilla)IdolSkin.Frame(go,new Color(.46f,.37f,.2f,1));
            GameObject textArea=new GameObject("Text Area",typeof(RectTransform),typeof(RectMask2D));
            textArea.transform.SetParent(go.transform,false);Position(textArea,new Rect(12,4,rect.width-24,rect.height-8));
            TextMeshProUGUI typed=Text(textArea.transform,"",new Rect(0,0,rect.width-24,rect.height-8),18);
            TextMeshProUGUI placeholder=Text(textArea.transform,hint,new Rect(0,0,rect.width-24,rect.height-8),18);placeholder.color=muted;
            TMP_InputField field=go.AddComponent<TMP_InputField>();
            field.targetGraphic=go.GetComponent<Image>();field.textViewport=textArea.GetComponent<RectTransform>();
            field.textComponent=typed;field.placeholder=placeholder;field.fontAsset=typed.font;field.pointSize=18;
            field.lineType=TMP_InputField.LineType.SingleLine;field.contentType=TMP_InputField.ContentType.Standard;
            field.readOnly=false;field.interactable=true;field.customCaretColor=true;field.caretColor=gold;field.caretWidth=2;
            // SetTextWithoutNotify restores the previous query without firing the listener; every
            // later edit is trimmed into query and re-renders the item list.
            field.characterLimit=100;field.SetTextWithoutNotify(query);
            field.onValueChanged.AddListener(value=>{query=value.Trim();RenderList();});
            go.SetActive(true);
        }
        /// <summary>
        /// Children are deactivated first because Destroy takes effect only at the end of the
        /// frame.
        /// </summary>
        void Clear(Transform root){foreach(Transform item in root){item.gameObject.SetActive(false);Destroy(item.gameObject);}}
        void CloseDamagePicker()
        {
            if(damagePicker){damagePicker.SetActive(false);Destroy(damagePicker);damagePicker=null;}
            // The saved enabled flag is restored only when a scroll rect was recorded, but the
            // reference is cleared either way.
            if(pickerParentScroll)pickerParentScroll.enabled=pickerScrollWasEnabled;pickerParentScroll=null;
        }
        void SourceChoice(float y)
        {
            Transform source=details;
            // The button toggles between a found idol, shown with its tier percentage, and blood
            // at 100%; each toggle clears confirmation and redraws only the details.
            string sourceText=!blood?L10n.Choose("Found idol","Найденный идол")+" — "+IdolChance.Percent(tier)+"%":"Blood of the Fallen — 100% (Кровь Падшего)";
            Button button=Button(source,sourceText,new Rect(0,y,610,currentInterface==ProtectionInterface.Vanilla?58:42),()=>{blood=!blood;confirm=false;message="";RenderDetails();});
            // The risk text below turns orange-red for found idols; vanilla mode uses taller rows,
            // 58/62/84 instead of 42/48/40.
            Text(source,IdolChance.Risk(blood,tier),new Rect(0,y+(currentInterface==ProtectionInterface.Vanilla?62:48),610,currentInterface==ProtectionInterface.Vanilla?84:40),16).color=blood?muted:new Color(1,.4f,.25f);
            if(currentInterface==ProtectionInterface.Vanilla)NativeButton(button,false);
        }
        /// <summary>
        /// Piecewise-linear map from the 610-wide details layout to 730 wide: 0..280 is unchanged,
        /// 280..440 is stretched by 180/160, and the remainder by 270/170. For example, 360 maps to
        /// 370 and 610 maps to 730.
        /// </summary>
        static float VanillaDetailX(float x)
        {
            if(x<=280)return x;
            if(x<=440)return 280+(x-280)*180f/160f;
            return 460+(x-440)*270f/170f;
        }
        /// <summary>
        /// In vanilla mode, each active child is first remapped horizontally; then all children are
        /// reflowed vertically into rows, the pane is resized and the scroll offset is clamped.
        /// </summary>
        void FitVanillaDetails()
        {
            if(!details)return;
            bool vanilla=currentInterface==ProtectionInterface.Vanilla;
            List<RectTransform> children=new List<RectTransform>();
            foreach(Transform child in details)
            {
                RectTransform child2=child as RectTransform;
                if(child2&&child.gameObject.activeSelf)children.Add(child2);
            }
            if(vanilla)
                foreach(RectTransform rect in children)
                {
                    // Both edges are remapped and the width is their difference; a button's label
                    // grows by the same width delta.
                    float old=rect.rect.width,x=VanillaDetailX(rect.anchoredPosition.x),width=VanillaDetailX(rect.anchoredPosition.x+old)-x;
                    rect.anchoredPosition=new Vector2(x,rect.anchoredPosition.y);rect.sizeDelta=new Vector2(width,rect.sizeDelta.y);
                    Button button=rect.GetComponent<Button>();if(!button)continue;
                    TMP_Text label=button.GetComponentInChildren<TMP_Text>();
                    if(label){RectTransform lr=label.rectTransform;lr.sizeDelta=new Vector2(lr.sizeDelta.x+width-old,lr.sizeDelta.y);}
                }
            details.GetComponent<RectTransform>().sizeDelta=new Vector2(vanilla?730:610,details.GetComponent<RectTransform>().sizeDelta.y);
            // anchoredPosition.y is negative downward, so ordering by -y lists children from top
            // to bottom.
            List<RectTransform> rows=children.OrderBy(r=>-r.anchoredPosition.y).ToList();
            float newBottom=0,newY=0;int index=0;
            while(index<rows.Count)
            {
                float oldTop=-rows[index].anchoredPosition.y;
                List<RectTransform> group=new List<RectTransform>();
                // Children whose tops are within 12 units of the group's first top share a row;
                // tops at 100, 108 and 130 form a row of two, then a row of one.
                while(index<rows.Count&&-rows[index].anchoredPosition.y-oldTop<=12){group.Add(rows[index]);index++;}
                // The old gap between this row and the lowest old bottom seen so far is kept but
                // clamped to 0..16, so a 40-unit gap shrinks to 16 and overlaps close to 0.
                float nextY=newY+Mathf.Clamp(oldTop-newBottom,0,16);
                float groupBottom=oldTop,groupHeight=0;
                foreach(RectTransform rect in group)
                {
                    float relativeTop=-rect.anchoredPosition.y-oldTop;
                    // The old bottom uses the height before the text resize below, so later gaps
                    // are measured in the original layout.
                    groupBottom=Mathf.Max(groupBottom,oldTop+relativeTop+rect.rect.height);
                    TMP_Text label=rect.GetComponent<TMP_Text>();
                    if(label)
                    {
                        label.overflowMode=TextOverflowModes.Overflow;label.textWrappingMode=TextWrappingModes.Normal;
                        // Text rows are resized to their wrapped preferred height plus 4, so long
                        // lines push later rows down.
                        float textHeight=label.GetPreferredValues(label.text,rect.rect.width,float.PositiveInfinity).y+4;
                        rect.sizeDelta=new Vector2(rect.sizeDelta.x,textHeight);
                    }
                    rect.anchoredPosition=new Vector2(rect.anchoredPosition.x,-nextY-relativeTop);
                    groupHeight=Mathf.Max(groupHeight,relativeTop+rect.rect.height);
                }
                newBottom=Mathf.Max(newBottom,groupBottom);newY=nextY+groupHeight;
            }
            RectTransform detailsRect=details.GetComponent<RectTransform>();
            detailsRect.sizeDelta=new Vector2(detailsRect.sizeDelta.x,newY+12);
            RectTransform viewport=details.parent as RectTransform;
            ScrollRect detailsScroll=details.parent.GetComponent<ScrollRect>();
            // maxScroll is the scaled content height minus the viewport height, floored at 0.
            float maxScroll=viewport?Mathf.Max(0,(newY+12)*details.localScale.y-viewport.rect.height):0;
            if(detailsScroll)detailsScroll.StopMovement();
            // Re-rendering the same item keeps the clamped scroll offset; a different item resets
            // it to the top.
            float keep=ReferenceEquals(lastDetailsItem,selected)?Mathf.Clamp(detailsRect.anchoredPosition.y,0,maxScroll):0;
            detailsRect.anchoredPosition=new Vector2(detailsRect.anchoredPosition.x,keep);
            lastDetailsItem=selected;
        }
        void RenderFusionHelp()
        {
            string text=L10n.Choose("Use found idols of the same material. The number required is shown for each material.\n\nBATTLE IDOLS ONLY\nThe result is a Blood of the Fallen battle idol: 100% battle.\n\nPROTECTION IDOLS ONLY\nThe result is a Blood of the Fallen protection idol: 100% protection.\n\nMIXED TYPES\nThe type with more idols has a higher chance. Each extra idol adds 10 percentage points to its chance, up to 90% (the other type keeps at least 10%).\n\nExample: 2 battle + 1 protection = 60% battle / 40% protection.\n\nEQUAL COUNTS\nEqual numbers of battle and protection idols give a 50% / 50% chance.\n\nThese chances determine the resulting idol TYPE. The resulting Blood of the Fallen idol always has a 100% chance of successfully enhancing an item.","Объединяются найденные идолы одного материала. Нужное количество указано для каждого материала.\n\nТОЛЬКО ИДОЛЫ СРАЖЕНИЯ\nРезультат — идол «Кровь Падшего» типа «Сражение» со 100% вероятностью.\n\nТОЛЬКО ИДОЛЫ ЗАЩИТЫ\nРезультат — идол «Кровь Падшего» типа «Защита» со 100% вероятностью.\n\nСМЕШАННЫЕ ТИПЫ\nЧем больше идолов одного типа, тем выше шанс получить этот тип. Каждый лишний идол даёт перевес в 10 процентных пунктов, максимум — 90% (у другого типа остаётся минимум 10%).\n\nПример: 2 идола сражения + 1 идол защиты = 60% на сражение / 40% на защиту.\n\nРАВНОЕ КОЛИЧЕСТВО\nЕсли идолов сражения и защиты поровну, вероятность каждого типа — 50%.\n\nЭти проценты определяют ТИП полученного идола. Полученный идол «Кровь Падшего» всегда даёт 100% шанс успешного усиления предмета.");
            // The help text sits in a 560x680 clipped, vertically scrolling viewport; the content
            // is at least 680 tall, or the text's preferred height plus 20.
            GameObject viewport=Box(panel,new Rect(345,175,560,680),ink);viewport.AddComponent<RectMask2D>();
            ScrollRect scroll=viewport.AddComponent<ScrollRect>();scroll.horizontal=false;scroll.movementType=ScrollRect.MovementType.Clamped;scroll.scrollSensitivity=35;scroll.viewport=viewport.GetComponent<RectTransform>();
            GameObject content=Box(viewport.transform,new Rect(0,0,548,1600),Color.clear);
            TextMeshProUGUI label=Text(content.transform,text,new Rect(5,5,538,1590),22);
            label.overflowMode=TextOverflowModes.Overflow;label.textWrappingMode=TextWrappingModes.Normal;
            float contentHeight=Mathf.Max(680f,label.GetPreferredValues(text,538,float.PositiveInfinity).y+20);
            Position(content,new Rect(0,0,548,contentHeight));
            Position(label.gameObject,new Rect(5,5,538,contentHeight-10));
            scroll.content=content.GetComponent<RectTransform>();
        }
        /// <summary>
        /// Category 0 accepts every item. Because category==2==armor parses as
        /// (category==2)==armor, 2 keeps only armor and shields, and any other value keeps only
        /// non-armor items; shields are matched by the item type's enum name.
        /// </summary>
        bool VanillaCategory(ItemDrop.ItemData item,int category)
        {
            bool armor=ProtectionIdols.Armor(item)||item.m_shared.m_itemType.ToString()=="Shield";
            return category==0 || category==2==armor;
        }
    }
}
