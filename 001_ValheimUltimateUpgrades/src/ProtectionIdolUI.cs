/*
 * Runs the crafting-station window for idol upgrades, idol fusion help and dismantling, and places
 * its launch tabs into whichever host interface is on screen. Update checks the interface setting
 * about once a second. When the interface changes, it closes the window and tears down the
 * widgets, then decides whether the player stands at an idol station or a dismantle station. Build
 * makes a persistent overlay canvas, the Attach methods dock the launch tab into the host tab
 * strip, and OpenWindow or OpenSalvage reset the shared selection state before rebuilding the
 * modal. LateUpdate keeps the modal on top and rescales it through Fit. Close must run before
 * widgets are destroyed, because it puts back the host underlines and the picker's parent scroll.
 */
using BepInEx.Configuration;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimUltimateUpgrades;

public partial class ProtectionIdolUI : MonoBehaviour
{
    /// <summary>
    /// True while either the idol window or the dismantle window is shown; Close and OnDestroy
    /// clear it.
    /// </summary>
    public static bool Open;
    /// <summary>
    /// Set in Awake; OnDestroy clears it only if it still points at this component.
    /// </summary>
    internal static ProtectionIdolUI Instance;
    /// <summary>
    /// Overlay root made lazily by Build and kept across scene loads; every other widget is rebuilt
    /// around it.
    /// </summary>
    private GameObject canvas;
    private GameObject modal;
    /// <summary>
    /// Tab or button that opens the idol window; its parent moves between the overlay canvas, the
    /// tab strip and the stock crafting panel.
    /// </summary>
    private GameObject launch;
    private GameObject underline;
    private GameObject damagePicker;
    private ScrollRect pickerParentScroll;
    /// <summary>
    /// Enabled state of the parent scroll, saved while the damage picker is open so
    /// CloseDamagePicker can put it back.
    /// </summary>
    private bool pickerScrollWasEnabled;
    /// <summary>
    /// Parent of the tab0…tab7 strip found by name search; only set when the interface is not
    /// Vanilla.
    /// </summary>
    private RectTransform stationTabRoot;
    /// <summary>
    /// Stock crafting panel read from InventoryGui.m_crafting; null when that panel is inactive.
    /// </summary>
    private RectTransform vanillaRoot;
    /// <summary>
    /// Interface that the current widgets were built for; when detectedInterface differs from it,
    /// Update tears everything down.
    /// </summary>
    private ProtectionInterface currentInterface;
    private TMP_FontAsset uiFont;
    private ItemDrop.ItemData selected;
    /// <summary>
    /// Index into ProtectionRules.Slots; OpenWindow picks it from 0 to 7.
    /// </summary>
    private int tier;
    private int filter;
    /// <summary>
    /// Pending confirmation; cleared whenever the station, mode or idol source changes, so a stale
    /// confirm is never carried over.
    /// </summary>
    private bool confirm;
    private bool battle;
    /// <summary>
    /// Throttle deadlines in unscaled time, so they keep advancing while the game's time scale is
    /// zero.
    /// </summary>
    private float nextRecipes;
    private float nextStationButton;
    private float nextInterfaceProbe;
    private ProtectionInterface detectedInterface;
    /// <summary>
    /// Last seen L10n.Language; a change triggers relabelling and a re-render.
    /// </summary>
    private string lastLanguage;
    private Transform panel;
    private Transform listContent;
    private Transform details;
    private bool fusionHelp;
    private bool bloodFusion;
    /// <summary>
    /// Item whose details were last laid out; FitVanillaDetails keeps the scroll offset only while
    /// this matches selected.
    /// </summary>
    private ItemDrop.ItemData lastDetailsItem;
    private bool salvageMode;
    private GameObject salvageLaunch;
    /// <summary>
    /// In-use flag recorded by the last RenderSalvageDetails; RefreshSalvageInventory compares it
    /// with the live state to decide on a redraw.
    /// </summary>
    private bool salvageWasInUse;
    private Button salvageAction;
    private int threatPage;
    /// <summary>
    /// Battle mode always uses the single index 0; protection mode uses every slot index of the
    /// current tier.
    /// </summary>
    private int[] choices = new int[1];
    /// <summary>
    /// True selects Blood of the Fallen idols (shown as 100%); false selects a found idol whose
    /// chance comes from IdolChance.Percent(tier).
    /// </summary>
    private bool blood = true;
    /// <summary>
    /// CanvasGroups this class added to host tab underlines; only these are faded out and later
    /// destroyed, so groups the host already had keep their alpha.
    /// </summary>
    private readonly List<CanvasGroup> hiddenUnderlines = new();
    private string message = "";
    private string query = "";
    private string stationState = "";
    private readonly Color gold = new Color(.84f, .7f, .43f);
    private readonly Color ink = new Color(.095f, .077f, .055f);
    private readonly Color muted = new Color(.64f, .59f, .48f);
    /// <summary>
    /// Snapshot of the inventory used for change detection; RefreshSalvageInventory compares it
    /// index by index with GetAllItems.
    /// </summary>
    private readonly List<SalvageItemState> salvageItems = new();
    private string threatBiome = "Meadows";

    private partial struct SalvageItemState
    {
      internal ItemDrop.ItemData Item;
      internal int Stack;
      internal int Quality;
      internal bool Matches(ItemDrop.ItemData item) => ReferenceEquals(Item, item) && Stack == item.m_stack && Quality == item.m_quality;
    }

    /// <summary>
    /// Caches the language and builds the word table before the first Update uses any text.
    /// </summary>
    void Awake() { Instance = this; lastLanguage = L10n.Language; L10n.Words(); }
    void Update()
    {
      // Re-reads the interface setting once a second; a missing config entry means SeneaLUI.
      if (Time.unscaledTime >= nextInterfaceProbe)
      {
        nextInterfaceProbe = Time.unscaledTime + 1f;
        L10n.PatchSettings();
        detectedInterface = ProtectionIdols.Interface==null ? ProtectionInterface.SeneaLUI : (ProtectionInterface)ProtectionIdols.Interface.Value;
        // Falls back to Vanilla for this probe when SeneaLUI is configured but the inventory is
        // open and no matching tab strip is active.
        if (detectedInterface == ProtectionInterface.SeneaLUI && InventoryGui.IsVisible() && !FindActiveSeneaPanel()) detectedInterface = ProtectionInterface.Vanilla;
      }
      // On a language switch, relabels the existing tab and redraws an open window in the new
      // language.
      if (lastLanguage != L10n.Language) { lastLanguage = L10n.Language; L10n.Words(); if (launch) FitTabLabel(); if (Open) Render(); }
      ProtectionInterface target = detectedInterface;
      // An interface switch invalidates every widget and anchor. The window is closed first, and
      // nextStationButton is reset to 0 so the button is reattached on this same frame.
      if (target != currentInterface)
      {
        Close();
        if (modal) { Destroy(modal); modal = null; panel = details = listContent = null; }
        if (launch) { Destroy(launch); launch = null; }
        stationTabRoot = null; vanillaRoot = null; underline = null; uiFont = TMP_Settings.defaultFontAsset;
        currentInterface = target; nextStationButton = 0;
      }
      // Refreshes the idol recipes every ten seconds.
      if (Time.unscaledTime >= nextRecipes) { nextRecipes = Time.unscaledTime + 10f; ProtectionIdols.Recipes(); }
      bool atStation = ProtectionIdols.AtForge();
      bool atSalvageStation = SalvageStationOpen();
      // Closes the window when the player leaves the kind of station that matches the current
      // mode: dismantle mode follows SalvageStationOpen, idol mode follows AtForge.
      if ((salvageMode ? !atSalvageStation : !atStation) && Open) Close();
      // The canvas is only built the first time the player reaches a suitable station.
      if (!canvas) if (atStation || atSalvageStation) Build();
      // Once a second, re-docks the launch tab, because the host UI can rebuild its tabs. It also
      // redraws the window when the station name or level changes; for example, "forge:2" becoming
      // "forge:3" clears confirm and re-renders.
      if ((atStation || atSalvageStation) && Time.unscaledTime >= nextStationButton)
      {
        nextStationButton = Time.unscaledTime + 1f;
        AttachStationButton();
        var station = Player.m_localPlayer.GetCurrentCraftingStation();
        string state = station!.name+":"+station.GetLevel();
        if (state!=stationState)
        {
          stationState=state;
          if (Open) { confirm=false; Render(); }
        }
      }
      // The idol tab is visible only at an idol station, even though it survives at a dismantle
      // station.
      if (launch) launch.SetActive(atStation);
      UpdateSalvageButton(atSalvageStation);
      if (atStation && Input.GetKeyDown(KeyCode.F8)) { if (Open) Close(); else OpenWindow(); }
      // Escape closes the damage picker first and the whole window only on the next press.
      if (Open && Input.GetKeyDown(KeyCode.Escape)) { if (damagePicker) CloseDamagePicker(); else Close(); }
      // A click inside the stock crafting panel that lands on neither the modal nor the launch tab
      // closes the window, so the stock tabs behave normally.
      if (Open&&vanillaRoot&&modal&&Input.GetMouseButtonDown(0)&&RectTransformUtility.RectangleContainsScreenPoint(vanillaRoot,Input.mousePosition,CameraFor(vanillaRoot))&&!RectTransformUtility.RectangleContainsScreenPoint(modal.GetComponent<RectTransform>(),Input.mousePosition,CameraFor(vanillaRoot))&&(!launch||!RectTransformUtility.RectangleContainsScreenPoint(launch.GetComponent<RectTransform>(),Input.mousePosition,CameraFor(vanillaRoot)))) Close();
      // Clicking any active host tab tab0…tab7 closes the window so that tab's own page can show.
      if (Open && stationTabRoot && Input.GetMouseButtonDown(0))
      {
        for (int i = 0; i < 8; i++)
        {
          if (stationTabRoot.Find("tab" + i) is RectTransform tab && tab.gameObject.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint(tab, Input.mousePosition, CameraFor(tab))) { Close(); break; }
        }
      }
    }
    /// <summary>
    /// RectangleContainsScreenPoint needs a null camera for overlay canvases and the canvas's world
    /// camera otherwise.
    /// </summary>
    Camera CameraFor(Transform t) { Canvas root=t.GetComponentInParent<Canvas>(); return root&&root.renderMode!=RenderMode.ScreenSpaceOverlay?root.worldCamera:null; }
    /// <summary>
    /// Runs after the host UI's own updates. The window closes when its host root is hidden;
    /// otherwise the dismantle snapshot is refreshed and the modal is moved to last sibling so it
    /// draws above the host's widgets.
    /// </summary>
    void LateUpdate() { LayoutVanillaTabs(); if (!Open || !modal) return; if (vanillaRoot&&!vanillaRoot.gameObject.activeInHierarchy){Close();return;} if (stationTabRoot && !stationTabRoot.gameObject.activeInHierarchy) { Close(); return; } RefreshSalvageInventory(); modal.transform.SetAsLastSibling();
      // Outside Vanilla the launch tab shares the modal's parent, so it is raised again to stay
      // clickable above the modal.
      if (launch&&currentInterface != ProtectionInterface.Vanilla) launch.transform.SetAsLastSibling();
      if (stationTabRoot)
      {
        for (int i=0;i<8;i++)
        {
          // Each host tab's "u" child is hidden by adding a CanvasGroup at alpha 0; Close restores
          // alpha 1 and removes the group.
          Transform t=stationTabRoot.Find("tab"+i+"/u"); if (!t) continue;
          CanvasGroup fade=t.GetComponent<CanvasGroup>(); if (!fade) { fade=t.gameObject.AddComponent<CanvasGroup>(); hiddenUnderlines.Add(fade); } if(hiddenUnderlines.Contains(fade)) fade.alpha=0;
        }
      }
      // Rescales after reordering so a resized host panel is picked up every frame.
      Fit(); }
    void OnDestroy() { Close(); if (Instance == this) Instance = null; Open = false; if (launch) Destroy(launch); if (salvageLaunch) Destroy(salvageLaunch); if (modal) Destroy(modal); if (canvas) Destroy(canvas); }

    /// <summary>
    /// Creates the overlay canvas with a high sorting order so it draws above the host canvases,
    /// scaled against 1920×1080. The fallback button at x 720 with width 480 is centred on 960, the
    /// middle of that width.
    /// </summary>
    void Build()
    {
      canvas = new GameObject("VUU Protection UI", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
      DontDestroyOnLoad(canvas);
      Canvas c = canvas.GetComponent<Canvas>(); c.renderMode = RenderMode.ScreenSpaceOverlay; c.sortingOrder = 32760;
      CanvasScaler cs = canvas.GetComponent<CanvasScaler>(); cs.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; cs.referenceResolution = new Vector2(1920, 1080);
      uiFont = TMP_Settings.defaultFontAsset;
      launch = Button(canvas.transform, "Protection (Защита) [F8]", new Rect(720, 25, 480, 45), OpenWindow).gameObject;
      AttachStationButton();
    }

    /// <summary>
    /// Matches an active object named exactly tab0 to tab7 whose parent also holds tab0, tab1 and
    /// tabline, and returns that parent. FindObjectsOfTypeAll also returns inactive objects, so the
    /// activeInHierarchy test is what limits the result to a visible strip.
    /// </summary>
    RectTransform FindActiveSeneaPanel()
    {
      foreach(RectTransform r in Resources.FindObjectsOfTypeAll<RectTransform>()) if(r.name.Length==4&&r.name.StartsWith("tab",System.StringComparison.Ordinal)&&r.name[3]>='0'&&r.name[3]<='7'&&r.gameObject.activeInHierarchy&&r.parent&&r.parent.Find("tab0")&&r.parent.Find("tab1")&&r.parent.Find("tabline")) return r.parent as RectTransform;
      return null;
    }
    /// <summary>
    /// Docks the idol tab. In Vanilla it hands off to AttachVanillaButton; otherwise it drops a
    /// strip that went inactive, searches for a new one, and either keeps a floating button on the
    /// overlay canvas or recreates the tab inside the strip.
    /// </summary>
    void AttachStationButton()
    {
      if (!canvas) return;
      if (currentInterface == ProtectionInterface.Vanilla) { AttachVanillaButton(); return; }
      if (stationTabRoot && !stationTabRoot.gameObject.activeInHierarchy) stationTabRoot = null;
      if (!stationTabRoot)
      {
        // Same search as FindActiveSeneaPanel, but it also borrows the font of the matched tab's
        // label so the new tab matches it.
        foreach(RectTransform r in Resources.FindObjectsOfTypeAll<RectTransform>()) if(r.name.Length==4&&r.name.StartsWith("tab",System.StringComparison.Ordinal)&&r.name[3]>='0'&&r.name[3]<='7'&&r.gameObject.activeInHierarchy&&r.parent&&r.parent.Find("tab0")&&r.parent.Find("tab1")&&r.parent.Find("tabline")) { stationTabRoot=r.parent as RectTransform; TextMeshProUGUI sample=r.GetComponentInChildren<TextMeshProUGUI>(true); if(sample) uiFont=sample.font; break; }
      }
      if (!stationTabRoot)
      {
        if (!launch) launch = Button(canvas.transform, "Protection (Защита) [F8]", new Rect(720, 25, 480, 45), OpenWindow).gameObject;
        return;
      }
      // The tab is rebuilt whenever its parent is not the current strip, for example after the
      // host recreated the strip.
      if (!launch || launch.transform.parent != stationTabRoot)
      {
        if (launch) Destroy(launch);
        launch = Button(stationTabRoot, "IDOLS\n(ИДОЛЫ)", new Rect(0, 0, 150, 36), OpenWindow).gameObject;
        launch.name = "VUU_ProtectionTab"; FitTabLabel();
        // A clear background lets the host strip show through; the 2-unit gold line sits at y 35
        // under the 36-unit tab and ignores raycasts so clicks still reach the button.
        launch.GetComponent<Image>().color = Color.clear;
        underline = Box(launch.transform, new Rect(0, 35, 150, 2), gold);
        underline.GetComponent<Image>().raycastTarget = false;
        underline.SetActive(Open);
      }
      // Places the tab 8 units right of the rightmost active host tab. For example, tab3 at x 300
      // with width 140 gives right = 440 and the tab at 448. The row comes from the last active
      // tab found.
      float right = 0, top = 0;
      for (int i = 0; i < 8; i++)
      {
        if (stationTabRoot.Find("tab" + i) is RectTransform t && t.gameObject.activeSelf) { right = Mathf.Max(right, t.anchoredPosition.x + t.rect.width); top = -t.anchoredPosition.y; }
      }
      Position(launch, new Rect(right + 8, top, 150, 36));
    }
    /// <summary>
    /// Styles the tab label red and auto-sized from 8 to 15 without wrapping, stretched over the
    /// tab with a 3×1 inset.
    /// </summary>
    void FitTabLabel()
    {
      TextMeshProUGUI l=launch.GetComponentInChildren<TextMeshProUGUI>();
      l.text = L10n.Text(L10n.Choose("IDOLS","ИДОЛЫ"));
      l.color = new Color(1,.12f,.12f,1);
      l.enableAutoSizing=true; l.fontSizeMin=8; l.fontSizeMax=15;
      l.textWrappingMode=TextWrappingModes.NoWrap; l.overflowMode=TextOverflowModes.Overflow;
      l.alignment=TextAlignmentOptions.Center; l.margin=Vector4.zero; l.lineSpacing=0; l.paragraphSpacing=0; l.characterSpacing=0;
      RectTransform r=l.rectTransform; r.anchorMin=Vector2.zero; r.anchorMax=Vector2.one; r.offsetMin=new Vector2(3f,1f); r.offsetMax=new Vector2(-3f,-1f);
    }
    /// <summary>
    /// Reads the stock crafting panel through reflection and parents the tab to it, or to the
    /// overlay canvas when the panel is inactive. An existing tab under the right owner is only
    /// re-laid out. A new one copies the sprite, colour and ColorBlock of the stock upgrade tab.
    /// The top-right anchoring set here only lasts when LayoutVanillaTabs returns early, because
    /// Position switches the tab to top-left anchors.
    /// </summary>
    void AttachVanillaButton()
    {
      InventoryGui gui=InventoryGui.instance;
      if (!gui) return;
      RectTransform old=AccessTools.Field(typeof(InventoryGui),"m_crafting").GetValue(gui) as RectTransform;
      vanillaRoot=old&&old.gameObject.activeInHierarchy ? old : null;
      Transform owner=vanillaRoot ? (Transform)vanillaRoot : canvas.transform;
      if (launch && launch.transform.parent==owner) { PositionVanillaTab((Button)AccessTools.Field(typeof(InventoryGui),"m_tabUpgrade").GetValue(gui)); launch.transform.SetAsLastSibling(); return; }
      if (launch) Destroy(launch);
      Button source=AccessTools.Field(typeof(InventoryGui),"m_tabUpgrade").GetValue(gui) as Button;
      if (source){ TMP_Text text=source.GetComponentInChildren<TMP_Text>(true); if(text) uiFont=text.font; }
      launch = Button(owner, "IDOLS\n(ИДОЛЫ)", new Rect(0, 0, 180, 42), OpenWindow).gameObject;
      launch.name="VUU_VanillaProtection"; FitTabLabel();
      if (source) {
        Image sourceImage=source.targetGraphic as Image; Image image=launch.GetComponent<Image>();
        if(sourceImage){image.sprite=sourceImage.sprite;image.type=sourceImage.type;image.color=sourceImage.color;}
        launch.GetComponent<Button>().colors=source.colors;
      }
      RectTransform rt=launch.GetComponent<RectTransform>();
      rt.anchorMin=rt.anchorMax=new Vector2(1,1); rt.pivot=new Vector2(1,1);
      rt.anchoredPosition=(owner==(Transform)vanillaRoot)?new Vector2(-12,-70):new Vector2(-30,-25);
      PositionVanillaTab(source); launch.transform.SetAsLastSibling();
    }
    /// <summary>
    /// Delegates to LayoutVanillaTabs, which recomputes both launch tabs from the stock tab
    /// geometry.
    /// </summary>
    void PositionVanillaTab(Button source) { LayoutVanillaTabs(); }
    /// <summary>
    /// Leaves dismantle mode and refuses to open away from an idol station or while
    /// ProtectionIdols.Busy. It resets search, filter and message, then selects the first eligible
    /// item of quality at least 4 that is not already blocked by the current mode's key. The tier
    /// is the lowest of 0 to 7 with idols in stock that the station allows; FirstOrDefault yields 0
    /// when none qualifies.
    /// </summary>
    void OpenWindow()
    {
      salvageMode=false;
      if (!ProtectionIdols.AtForge()||ProtectionIdols.Busy()) return;
      if (!canvas) Build(); AttachStationButton(); Open = true; confirm = false; fusionHelp = false; message = ""; query = ""; filter = 0;
      List<ItemDrop.ItemData> inv = Player.m_localPlayer.GetInventory().GetAllItems();
      selected = inv.FirstOrDefault(x => ProtectionIdols.Eligible(x) && x.m_quality >= 4 && !ProtectionIdols.Blocks(x, battle?BattleIdols.Key:ProtectionRules.Key));
      tier = Enumerable.Range(0, 8).FirstOrDefault(x => Count(x) > 0 && ProtectionIdols.CanUseIdol(Player.m_localPlayer.GetCurrentCraftingStation(), x));
      choices = battle ? new[]{0} : Enumerable.Range(0, ProtectionRules.Slots[tier].Length).ToArray();
      Render();
    }
    /// <summary>
    /// Closes the picker first so its parent scroll is restored, then gives back the hidden
    /// underlines. The modal is only hidden here, not destroyed.
    /// </summary>
    void Close() { CloseDamagePicker(); foreach(CanvasGroup g in hiddenUnderlines) if(g){g.alpha=1;Destroy(g);} hiddenUnderlines.Clear(); Open = false; confirm = false; if (modal) modal.SetActive(false); if (underline) underline.SetActive(false); }
    /// <summary>
    /// Creates an Image panel under parent at r, using Position's top-left coordinates.
    /// </summary>
    GameObject Box(Transform parent, Rect r, Color color)
    {
      GameObject go = new GameObject("Panel", typeof(RectTransform), typeof(Image)); go.transform.SetParent(parent, false); Position(go, r); go.GetComponent<Image>().color = color; return go;
    }
    /// <summary>
    /// Uses top-left anchors with y growing downward, so Rect(10, 20, w, h) becomes
    /// anchoredPosition (10, -20).
    /// </summary>
    void Position(GameObject go, Rect r)
    {
      RectTransform t = go.GetComponent<RectTransform>();
      t.anchorMin = t.anchorMax = new Vector2(0, 1); t.pivot = new Vector2(0, 1);
      t.anchoredPosition = new Vector2(r.x, -r.y); t.sizeDelta = new Vector2(r.width, r.height);
    }
    /// <summary>
    /// Returns the cached font. Otherwise it tries, in order, the stock upgrade tab's label, the
    /// first font in the inventory UI, and the TextMeshPro default, caching the result.
    /// </summary>
    TMP_FontAsset ResolveUIFont()
    {
      if(uiFont)return uiFont;
      Button source=NativeSource(false);
      TMP_Text sourceText=source?source.GetComponentInChildren<TMP_Text>(true):null;
      if(sourceText&&sourceText.font)uiFont=sourceText.font;
      if(!uiFont&&InventoryGui.instance)
      {
        foreach(TMP_Text text in InventoryGui.instance.GetComponentsInChildren<TMP_Text>(true)) if(text.font){uiFont=text.font;break;}
      }
      if(!uiFont)uiFont=TMP_Settings.defaultFontAsset;
      return uiFont;
    }

    /// <summary>
    /// Font size depends on interface and parent. For Vanilla text inside details outside dismantle
    /// mode, size is raised to at least 26 and then multiplied by 1.55, so 16 becomes 26 and then
    /// 40.3. Outside Vanilla, the size is the larger of 18 and size×1.2, so 16 becomes 19.2.
    /// Callers such as SalvageText overwrite fontSize afterwards.
    /// </summary>
    TextMeshProUGUI Text(Transform parent, string value, Rect r, float size)
    {
      if(currentInterface==ProtectionInterface.Vanilla&&!salvageMode&&details&&parent.IsChildOf(details))size=Mathf.Max(26f,size);
      // The object stays inactive until font, text and style are set and is activated at the end.
      GameObject go=new GameObject("Text",typeof(RectTransform)); go.SetActive(false); go.transform.SetParent(parent,false); Position(go,r);
      // Rich text is off, so item names and labels are shown literally.
      TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>(); t.font = ResolveUIFont(); t.fontSize = size * (currentInterface==ProtectionInterface.Vanilla&&details&&parent.IsChildOf(details)?1.55f:1f); if(currentInterface!=ProtectionInterface.Vanilla)t.fontSize=Mathf.Max(18f,size*1.2f); t.color = gold; t.text = L10n.Text(value); t.richText = false;
      t.raycastTarget=false; t.overflowMode=currentInterface==ProtectionInterface.Vanilla?TextOverflowModes.Overflow:TextOverflowModes.Ellipsis;
      if(currentInterface==ProtectionInterface.Vanilla)t.textWrappingMode=TextWrappingModes.Normal;
      // In Vanilla the stock tab's font, material and colour replace the gold default.
      if (currentInterface == ProtectionInterface.Vanilla)
      {
        Button source = NativeSource(false);
        TMP_Text sourceText = source ? source.GetComponentInChildren<TMP_Text>(true) : null;
        if (sourceText) { t.font = sourceText.font; t.fontSharedMaterial = sourceText.fontSharedMaterial; t.color = sourceText.color; }
      }
      go.SetActive(true);
      return t;
    }
    /// <summary>
    /// Builds a dark, framed button. The highlight colour above 1 brightens the tint on hover.
    /// Labels get size 15 on buttons shorter than 40 units and 18 otherwise; in Vanilla the stock
    /// tab's look is then copied over.
    /// </summary>
    Button Button(Transform parent, string label, Rect r, UnityAction action)
    {
      GameObject go = Box(parent, r, new Color(.18f, .15f, .1f)); if (currentInterface != ProtectionInterface.Vanilla) IdolSkin.Frame(go, new Color(.46f, .37f, .2f)); Button b = go.AddComponent<Button>(); b.targetGraphic = go.GetComponent<Image>();
      ColorBlock q = b.colors; q.highlightedColor = new Color(1.3f, 1.2f, .9f); q.pressedColor = new Color(.8f, .7f, .5f); q.disabledColor = new Color(.5f, .5f, .5f, .65f); b.colors = q; b.onClick.AddListener(action);
      TextMeshProUGUI text = Text(go.transform, label, new Rect(6, 2, r.width - 12, r.height - 4), r.height < 40 ? 15 : 18);
      text.alignment = TextAlignmentOptions.Center;
      if (currentInterface == ProtectionInterface.Vanilla) NativeButton(b, false);
      return b;
    }
    /// <summary>
    /// A null item leaves an empty framed tile; otherwise the icon is inset 4 units and ignores
    /// raycasts.
    /// </summary>
    void Icon(Transform parent, ItemDrop.ItemData item, Rect r)
    {
      GameObject tile=Box(parent,r,new Color(.10f,.085f,.06f)); if(currentInterface!=ProtectionInterface.Vanilla)IdolSkin.Frame(tile,new Color(.46f,.37f,.2f));
      if(item is not null){Image icon=Box(tile.transform,new Rect(4,4,r.width-8,r.height-8),Color.white).GetComponent<Image>(); icon.sprite=item.GetIcon(); icon.preserveAspect=true; icon.raycastTarget=false;}
    }
    /// <summary>
    /// Looks up the idol for tier n in the battle or protection table and turns it into an id for
    /// the chosen source.
    /// </summary>
    string CurrentIdol(int n) { return IdolChance.Id(battle?BattleIdols.Idol(n):ProtectionRules.Idol(n), blood); }
    /// <summary>
    /// Switching mode rebuilds choices, so battle returns to the single index 0 and protection
    /// covers all slots of the current tier.
    /// </summary>
    void SetBattle(bool value) { battle = value; confirm = false; message = ""; choices = battle ? new[] { 0 } : Enumerable.Range(0, ProtectionRules.Slots[tier].Length).ToArray(); Render(); }
    string ItemName(ItemDrop.ItemData item) { return L10n.Text(Localization.instance.Localize(item.m_shared.m_name)); }
    string Local(string token) { return Localization.instance.Localize(token); }
    string Damage(int n)
    {
      // Protection types are lowercased and prefixed with "$inventory_" to form the localisation
      // token.
      return battle ? Local(BattleIdols.Tokens[n]) : Local("$inventory_" + ProtectionRules.Types[n].ToLowerInvariant());
    }
    string Degree(int n)
    {
      // Values 5, 1 and 7 map to the three resistance words; every other value maps to the normal
      // word.
      return n == 5 ? Local("$inventory_veryresistant") : n == 1 ? Local("$inventory_resistant") : n == 7 ? Local("$inventory_slightlyresistant") : Local("$inventory_normal");
    }
    /// <summary>
    /// Scales the panel to the modal. Dismantle mode scales to a 940-unit width; for example, width
    /// 470 gives scale .5, so height 800 becomes 1600 panel units and the two scroll lists become
    /// 1480 tall. Vanilla idol pages scale to 1070 width. Other pages use the smaller of the
    /// 940×900 ratios.
    /// </summary>
    void Fit()
    {
      if (!modal || !panel) return;
      RectTransform target = modal.GetComponent<RectTransform>();
      if(currentInterface==ProtectionInterface.Vanilla)FitVanillaMenuBounds(target);
      if (salvageMode)
      {
        float salvageRatio=Mathf.Max(.1f,target.rect.width/940f); float salvageHeight=target.rect.height/salvageRatio;
        panel.localScale=Vector3.one*salvageRatio;
        panel.GetComponent<RectTransform>().sizeDelta=new Vector2(940,salvageHeight);
        foreach(string n in new[]{"VUU_SalvageItems","VUU_SalvageReturns"}) if(panel.Find(n) is RectTransform s) s.sizeDelta=new Vector2(s.sizeDelta.x,Mathf.Max(1,salvageHeight-120));
        return;
      }
      // The items viewport shows the list's height, but no more than the clamp of panel height
      // minus 400 to the range 132–264. At height 700 that gives 264, so the details viewport
      // starts at y 338 and is 352 tall.
      if(currentInterface==ProtectionInterface.Vanilla&&modal.name!="VUU_IdolFusion")
      {
        float vanillaRatio=Mathf.Max(.1f,target.rect.width/1070f);float vanillaHeight=target.rect.height/vanillaRatio;
        panel.localScale=Vector3.one*vanillaRatio;panel.GetComponent<RectTransform>().sizeDelta=new Vector2(1070,vanillaHeight);
        foreach(string n in new[]{"VanillaSidebar","VanillaMain"}) if(panel.Find(n) is RectTransform c) c.sizeDelta=new Vector2(c.sizeDelta.x,vanillaHeight);
        if(panel.Find("VanillaClose") is RectTransform close) close.anchoredPosition=new Vector2(8,-Mathf.Max(0,vanillaHeight-65));
        RectTransform viewport=panel.Find("VanillaItemsViewport") as RectTransform;
        float viewportHeight=132;
        if(viewport&&listContent)
        {viewportHeight=Mathf.Min(listContent.GetComponent<RectTransform>().sizeDelta.y,Mathf.Min(264,Mathf.Max(132,vanillaHeight-400)));viewport.sizeDelta=new Vector2(825,viewportHeight);}
        if(panel.Find("VanillaDetailsViewport") is RectTransform details){details.anchoredPosition=new Vector2(235,-(59+viewportHeight+15));details.sizeDelta=new Vector2(825,Mathf.Max(1,vanillaHeight-59-viewportHeight-25));}
        return;
      }
      float ratio = Mathf.Min(target.rect.width / 940f, target.rect.height / 900f);
      panel.localScale = Vector3.one * Mathf.Max(.1f, ratio);
    }
    /// <summary>
    /// Builds a scrollable help box. In blood fusion it shows a table of materials 0 to 6, each
    /// with its required count turning into one idol of the next material, so Names needs at least
    /// eight entries. The content grows to the text's preferred height plus 20, with at least 680.
    /// </summary>
    void RenderFusionHelp()
    {
      string text=L10n.Choose("Use found idols of the same material. The number required is shown for each material.\n\nBATTLE IDOLS ONLY\nThe result is a Blood of the Fallen battle idol: 100% battle.\n\nPROTECTION IDOLS ONLY\nThe result is a Blood of the Fallen protection idol: 100% protection.\n\nMIXED TYPES\nThe type with more idols has a higher chance. Each extra idol adds 10 percentage points to its chance, up to 90% (the other type keeps at least 10%).\n\nExample: 2 battle + 1 protection = 60% battle / 40% protection.\n\nEQUAL COUNTS\nEqual numbers of battle and protection idols give a 50% / 50% chance.\n\nThese chances determine the resulting idol TYPE. The resulting Blood of the Fallen idol always has a 100% chance of successfully enhancing an item.","Объединяются найденные идолы одного материала. Нужное количество указано для каждого материала.\n\nТОЛЬКО ИДОЛЫ СРАЖЕНИЯ\nРезультат — идол «Кровь Падшего» типа «Сражение» со 100% вероятностью.\n\nТОЛЬКО ИДОЛЫ ЗАЩИТЫ\nРезультат — идол «Кровь Падшего» типа «Защита» со 100% вероятностью.\n\nСМЕШАННЫЕ ТИПЫ\nЧем больше идолов одного типа, тем выше шанс получить этот тип. Каждый лишний идол даёт перевес в 10 процентных пунктов, максимум — 90% (у другого типа остаётся минимум 10%).\n\nПример: 2 идола сражения + 1 идол защиты = 60% на сражение / 40% на защиту.\n\nРАВНОЕ КОЛИЧЕСТВО\nЕсли идолов сражения и защиты поровну, вероятность каждого типа — 50%.\n\nЭти проценты определяют ТИП полученного идола. Полученный идол «Кровь Падшего» всегда даёт 100% шанс успешного усиления предмета.");
      if(bloodFusion)
      {
        text=BattleElement.Local("Only Blood of the Fallen idols of the same material are consumed. Found idols do not count.\n\n","Расходуются только идолы «Кровь Падшего» одного материала. Найденные идолы не учитываются.\n\n","Витрачаються лише ідоли «Кров полеглого» одного матеріалу. Знайдені ідоли не враховуються.\n\n");
        for(int i=0;i<7;i++) text+=IdolFusion.Required(i,true)+" × "+L10n.Text(ProtectionRules.Names[i])+" → 1 × "+L10n.Text(ProtectionRules.Names[i+1])+"\n";
        text+=BattleElement.Local("\nThe result keeps the Blood of the Fallen mark. Bloodgold is the final material.\n\nOne family gives that family with 100% probability. For mixed inputs, each extra idol adds 10 percentage points to its family's chance, limited to 90/10. Equal counts give 50/50.\n\nExample: 8 battle + 7 protection Wood idols → 1 Bronze idol: 60% battle / 40% protection.\n\nInputs are consumed in inventory order. Check the consumed counts and odds before confirming.","\nРезультат сохраняет метку «Кровь Падшего». Кровавое золото — последний материал.\n\nОдин тип даёт 100% вероятности того же типа. В смеси каждый лишний идол добавляет своему типу 10 процентных пунктов, предел — 90/10. При равенстве — 50/50.\n\nПример: 8 деревянных сражения + 7 защиты → 1 бронзовый: 60% сражение / 40% защита.\n\nИдолы берутся по порядку в инвентаре. Перед подтверждением проверьте показанные количества и вероятности.","\nРезультат зберігає мітку «Кров полеглого». Криваве золото — останній матеріал.\n\nОдин тип дає 100% імовірності того самого типу. У суміші кожен зайвий ідол додає своєму типу 10 відсоткових пунктів, межа — 90/10. За рівності — 50/50.\n\nПриклад: 8 деревяних битви + 7 захисту → 1 бронзовий: 60% битва / 40% захист.\n\nІдоли беруться за порядком в інвентарі. Перед підтвердженням перевірте показані кількості та ймовірності.");
      }
      GameObject box=Box(panel,new Rect(345,175,560,680),ink);box.AddComponent<RectMask2D>();
      ScrollRect scroll=box.AddComponent<ScrollRect>();scroll.horizontal=false;scroll.movementType=ScrollRect.MovementType.Clamped;scroll.scrollSensitivity=35;scroll.viewport=box.GetComponent<RectTransform>();
      GameObject content=Box(box.transform,new Rect(0,0,548,1600),Color.clear);
      TextMeshProUGUI guide=Text(content.transform,text,new Rect(5,5,538,1590),22);
      guide.overflowMode=TextOverflowModes.Overflow;guide.textWrappingMode=TextWrappingModes.Normal;
      float height=Mathf.Max(680,guide.GetPreferredValues(text,538,float.PositiveInfinity).y+20);
      Position(content,new Rect(0,0,548,height));Position(guide.gameObject,new Rect(5,5,538,height-10));
      scroll.content=content.GetComponent<RectTransform>();
    }
    /// <summary>
    /// Reads the stock craft button when action is true and the stock upgrade tab otherwise,
    /// through reflection; it returns null when the inventory UI is absent.
    /// </summary>
    Button NativeSource(bool action)
    {
      InventoryGui gui=InventoryGui.instance; return gui?AccessTools.Field(typeof(InventoryGui),action?"m_craftButton":"m_tabUpgrade").GetValue(gui) as Button:null;
    }
    /// <summary>
    /// Copies sprite, image type, colour, ColorBlock and label font, material and colour from the
    /// chosen stock control.
    /// </summary>
    void NativeButton(Button button, bool action)
    {
      Button source=NativeSource(action); if(!source)return;
      Image image=source.targetGraphic as Image, target=button.targetGraphic as Image;
      if(image&&target){target.sprite=image.sprite;target.type=image.type;target.color=image.color;}
      button.colors=source.colors;
      TMP_Text sourceText=source.GetComponentInChildren<TMP_Text>(true), targetText=button.GetComponentInChildren<TMP_Text>(true);
      if(sourceText&&targetText){targetText.font=sourceText.font;targetText.fontSharedMaterial=sourceText.fontSharedMaterial;targetText.color=sourceText.color;}
    }
    /// <summary>
    /// "==" groups left to right, so the test is (category==2)==armor. Category 0 accepts
    /// everything, 2 accepts armour and shields, and any other value accepts only the rest.
    /// </summary>
    bool VanillaCategory(ItemDrop.ItemData item,int category)
    {
      bool armor=ProtectionIdols.Armor(item)||item.m_shared.m_itemType.ToString()=="Shield";
      return category==0||category==2==armor;
    }
    void Search() { CreateSearch(new Rect(0,0,940,40),"Search item… (Поиск предмета…)"); }
    /// <summary>
    /// The box stays inactive while the input field's references are wired up. The current query is
    /// restored without firing the change handler, and each edit trims the text and redraws the
    /// list, plus the details in dismantle mode.
    /// </summary>
    void CreateSearch(Rect rect,string hint)
    {
      GameObject box=Box(panel,rect,new Color(.055f,.045f,.035f));box.name="VUU_ItemSearch";box.SetActive(false);if(currentInterface!=ProtectionInterface.Vanilla)IdolSkin.Frame(box,new Color(.46f,.37f,.2f));
      GameObject area=new GameObject("Text Area",typeof(RectTransform),typeof(RectMask2D));area.transform.SetParent(box.transform,false);Position(area,new Rect(12,4,rect.width-24,rect.height-8));
      TextMeshProUGUI text=Text(area.transform,"",new Rect(0,0,rect.width-24,rect.height-8),18);
      TextMeshProUGUI placeholder=Text(area.transform,hint,new Rect(0,0,rect.width-24,rect.height-8),18);placeholder.color=muted;
      TMP_InputField input=box.AddComponent<TMP_InputField>();
      input.targetGraphic=box.GetComponent<Image>();input.textViewport=area.GetComponent<RectTransform>();input.textComponent=text;input.placeholder=placeholder;input.fontAsset=text.font;input.pointSize=18;
      input.lineType=TMP_InputField.LineType.SingleLine;input.contentType=TMP_InputField.ContentType.Standard;input.readOnly=false;input.interactable=true;input.customCaretColor=true;input.caretColor=gold;input.caretWidth=2;input.characterLimit=100;input.SetTextWithoutNotify(query);
      input.onValueChanged.AddListener((string value)=>{query=value.Trim();RenderList();if(salvageMode)RenderSalvageDetails();});
      box.SetActive(true);
    }
    /// <summary>
    /// Destroy only takes effect at the end of the frame, so children are deactivated first to
    /// leave the layout and raycasts at once.
    /// </summary>
    void Clear(Transform root)
    {
      foreach(Transform child in root){ child.gameObject.SetActive(false); Destroy(child.gameObject); }
    }
    /// <summary>
    /// Puts the parent scroll back to its saved state and forgets it, so a second call does
    /// nothing.
    /// </summary>
    void CloseDamagePicker()
    {
      if(damagePicker){damagePicker.SetActive(false);Destroy(damagePicker);damagePicker=null;}
      if(pickerParentScroll)pickerParentScroll.enabled=pickerScrollWasEnabled;
      pickerParentScroll=null;
    }
    /// <summary>
    /// The source button toggles between blood and found idols and redraws the details. The risk
    /// line below it is muted for blood and orange-red for found idols, and both are taller in
    /// Vanilla.
    /// </summary>
    void SourceChoice(float y)
    {
      Transform parent = details;
      Button source = Button(parent, blood ? "Blood of the Fallen — 100% (Кровь Падшего)" : L10n.Choose("Found idol", "Найденный идол") + " — " + IdolChance.Percent(tier) + "%", new Rect(0, y, 610, currentInterface == ProtectionInterface.Vanilla ? 58 : 42), () => { blood = !blood; confirm = false; message = ""; RenderDetails(); });
      Text(details, IdolChance.Risk(blood, tier), new Rect(0, y + (currentInterface == ProtectionInterface.Vanilla ? 62 : 48), 610, currentInterface == ProtectionInterface.Vanilla ? 84 : 40), 16).color = blood ? muted : new Color(1, .4f, .25f);
      if (currentInterface == ProtectionInterface.Vanilla) NativeButton(source, false);
    }
    /// <summary>
    /// Piecewise mapping that widens columns for the wider Vanilla details. Up to 280 nothing
    /// changes, 280–440 stretches by 180/160, and beyond 440 it starts at 460 and stretches by
    /// 270/170. For example, 440 maps to 460 and 610 maps to 730, the Vanilla details width.
    /// </summary>
    static float VanillaDetailX(float x)
    {
      return x<=280?x:x<=440?280+(x-280)*180/160:460+(x-440)*270/170;
    }
    /// <summary>
    /// Widens each Vanilla column and its button label, groups children whose tops lie within 12
    /// units into rows, and repacks the rows. Gaps between rows are limited to 16, and text is
    /// grown to its preferred height. The scroll offset is kept only while the same item stays
    /// selected.
    /// </summary>
    void FitVanillaDetails()
    {
      if(!details)return;
      bool vanilla=currentInterface==ProtectionInterface.Vanilla;
      List<RectTransform> children=new();
      foreach(Transform c in details)if(c is RectTransform r&&c.gameObject.activeSelf)children.Add(r);
      if(vanilla)
      {
        foreach(RectTransform column in children)
        {
          float width=column.rect.width,left=VanillaDetailX(column.anchoredPosition.x),right=VanillaDetailX(column.anchoredPosition.x+width),extra=right-left;
          column.anchoredPosition=new Vector2(left,column.anchoredPosition.y);column.sizeDelta=new Vector2(extra,column.sizeDelta.y);
          Button button=column.GetComponent<Button>();
          if(button)
          {
            TMP_Text label=button.GetComponentInChildren<TMP_Text>();
            if(label)
            {
              // The label grows by the same amount as its column, then takes its wrapped height
              // plus 8, and the column grows to fit the label below its offset.
              RectTransform labelRect=label.rectTransform;labelRect.sizeDelta=new Vector2(labelRect.sizeDelta.x+extra-width,labelRect.sizeDelta.y);
              float labelHeight=label.GetPreferredValues(label.text,labelRect.sizeDelta.x,Mathf.Infinity).y+8;
              labelRect.sizeDelta=new Vector2(labelRect.sizeDelta.x,Mathf.Max(labelRect.sizeDelta.y,labelHeight));
              column.sizeDelta=new Vector2(column.sizeDelta.x,Mathf.Max(column.sizeDelta.y,labelHeight+Mathf.Max(0,-labelRect.anchoredPosition.y)+4));
            }
          }
        }
      }
      details.GetComponent<RectTransform>().sizeDelta=new Vector2(vanilla?730:610,details.GetComponent<RectTransform>().sizeDelta.y);
      List<RectTransform> remaining=children.OrderBy(r=>-r.anchoredPosition.y).ToList();
      float sourceBottom=0,packedBottom=0; int index=0;
      while(index<remaining.Count)
      {
        float rowTop=-remaining[index].anchoredPosition.y;List<RectTransform> row=new();
        while(index<remaining.Count&&-remaining[index].anchoredPosition.y-rowTop<=12f)row.Add(remaining[index++]);
        // Rows are packed against the previous packed bottom with at most 16 units of gap. For
        // example, a 40-high row at 0 followed by a row at 100 gives a gap of 60, clamped to 16,
        // so the second row lands at 56.
        float rowY=packedBottom+Mathf.Clamp(rowTop-sourceBottom,0,16),rowBottom=rowTop,rowHeight=0,offset;
        foreach(RectTransform child in row)
        {
          offset=-child.anchoredPosition.y-rowTop;rowBottom=Mathf.Max(rowBottom,rowTop+offset+child.rect.height);
          if(child.GetComponent<TMP_Text>() is TMP_Text text){text.overflowMode=TextOverflowModes.Overflow;text.textWrappingMode=TextWrappingModes.Normal;float preferred=text.GetPreferredValues(text.text,child.rect.width,float.PositiveInfinity).y+4;child.sizeDelta=new Vector2(child.sizeDelta.x,preferred);}
          child.anchoredPosition=new Vector2(child.anchoredPosition.x,-rowY-offset);
          rowHeight=Mathf.Max(rowHeight,offset+child.rect.height);
        }
        sourceBottom=Mathf.Max(sourceBottom,rowBottom);packedBottom=rowY+rowHeight;
      }
      RectTransform rect=details.GetComponent<RectTransform>();rect.sizeDelta=new Vector2(rect.sizeDelta.x,packedBottom+12);
      RectTransform viewport=details.parent as RectTransform;ScrollRect scroll=details.parent.GetComponent<ScrollRect>();
      float limit=viewport?Mathf.Max(0,(packedBottom+12)*details.localScale.y-viewport.rect.height):0;
      if(scroll)scroll.StopMovement();
      // The offset is clamped to the new scrollable range; ReferenceEquals compares item
      // instances, not equal items.
      float preserved=ReferenceEquals(lastDetailsItem,selected)?Mathf.Clamp(rect.anchoredPosition.y,0,limit):0;
      rect.anchoredPosition=new Vector2(rect.anchoredPosition.x,preserved);lastDetailsItem=selected;
    }
    /// <summary>
    /// Children left of x 220 form the Vanilla sidebar. Buttons auto-size from 24 to 34, plain
    /// texts use size 28 and take their wrapped height, and anything sitting at y 650 is pushed
    /// below the tallest sidebar text plus 16, never above 650.
    /// </summary>
    void StyleVanillaSidebar()
    {
      float sideBottom=0;
      foreach(Transform child in panel)
      {
        RectTransform r=child as RectTransform;if(!r||r.anchoredPosition.x>=220)continue;
        Button button=child.GetComponent<Button>();
        if(button)
        {
          TMP_Text label=button.GetComponentInChildren<TMP_Text>();
          if(label){label.enableAutoSizing=true;label.fontSizeMin=24;label.fontSizeMax=34;label.textWrappingMode=TextWrappingModes.Normal;label.overflowMode=TextOverflowModes.Ellipsis;}
        }
        else if(child.GetComponent<TMP_Text>() is TMP_Text tip)
        {
          tip.fontSize=28;float height=tip.GetPreferredValues(tip.text,r.rect.width,Mathf.Infinity).y+8;r.sizeDelta=new Vector2(r.sizeDelta.x,height);sideBottom=Mathf.Max(sideBottom,-r.anchoredPosition.y+height);
        }
      }
      foreach(Transform child in panel)
      {
        RectTransform r=child as RectTransform;if(r&&r.anchoredPosition.x<220&&Mathf.Abs(r.anchoredPosition.y+650)<1)r.anchoredPosition=new Vector2(r.anchoredPosition.x,-Mathf.Max(650,sideBottom+16));
      }
    }
    /// <summary>
    /// Stretches the menu over the crafting panel with 8-unit insets. When the stock info panel
    /// sits wholly above that panel and overlaps it sideways, the top edge extends up to 8 units
    /// under the info panel; an info bottom 40 above gives a top offset of 32.
    /// </summary>
    void FitVanillaMenuBounds(RectTransform menu)
    {
      if(!vanillaRoot||!menu)return;
      menu.anchorMin=Vector2.zero;menu.anchorMax=Vector2.one;
      float top=-8f;
      InventoryGui gui=InventoryGui.instance;RectTransform info=gui?AccessTools.Field(typeof(InventoryGui),"m_info").GetValue(gui) as RectTransform:null;
      if(info&&info.gameObject.activeInHierarchy)
      {
        Vector3[] infoCorners=new Vector3[4];info.GetWorldCorners(infoCorners);
        Vector3 bottomLeft=vanillaRoot.InverseTransformPoint(infoCorners[0]),topRight=vanillaRoot.InverseTransformPoint(infoCorners[3]);
        if(bottomLeft.y>=vanillaRoot.rect.yMax&&topRight.x>vanillaRoot.rect.xMin&&bottomLeft.x<vanillaRoot.rect.xMax)top=bottomLeft.y-vanillaRoot.rect.yMax-8f;
      }
      menu.offsetMin=new Vector2(8f,8f);
      menu.offsetMax=new Vector2(-8f,top);
    }
    /// <summary>
    /// Content starts at least 116 units down, or 8 below the stock upgrade tab's bottom edge when
    /// that tab exists.
    /// </summary>
    float VanillaContentTop()
    {
      Button source=NativeSource(false);
      return!vanillaRoot||!source?116f:Mathf.Max(116f,VanillaTabRect(source.GetComponent<RectTransform>()).yMax+8f);
    }
    /// <summary>
    /// Converts the tab's world corners into the crafting panel's top-left, y-down space that
    /// Position uses; Unity orders corners bottom-left, top-left, top-right, bottom-right.
    /// </summary>
    Rect VanillaTabRect(RectTransform tab)
    {
      Vector3[] tabCorners=new Vector3[4];tab.GetWorldCorners(tabCorners);
      Vector3 topLeft=vanillaRoot.InverseTransformPoint(tabCorners[1]),topRight=vanillaRoot.InverseTransformPoint(tabCorners[2]),bottomLeft=vanillaRoot.InverseTransformPoint(tabCorners[0]);
      return new Rect(topLeft.x-vanillaRoot.rect.xMin,vanillaRoot.rect.yMax-topLeft.y,topRight.x-topLeft.x,topLeft.y-bottomLeft.y);
    }
    /// <summary>
    /// Lines the idol and dismantle tabs up after the stock upgrade tab, or after a neighbouring
    /// tab found by label or name in the same row. The gap copies the spacing between the craft and
    /// upgrade tabs, clamped to 2–16.
    /// </summary>
    void LayoutVanillaTabs()
    {
      if(currentInterface!=ProtectionInterface.Vanilla||!vanillaRoot||!launch||!InventoryGui.instance)return;
      Button source=NativeSource(false);
      if(!source)return;
      Rect sourceRect=VanillaTabRect(source.GetComponent<RectTransform>());
      Rect leftAnchor=sourceRect;
      Button craftTab=AccessTools.Field(typeof(InventoryGui),"m_tabCraft").GetValue(InventoryGui.instance) as Button;
      float gap=8;
      if(craftTab){Rect craftRect=VanillaTabRect(craftTab.GetComponent<RectTransform>());gap=Mathf.Clamp(sourceRect.x-craftRect.xMax,2,16);}
      foreach(Button button in vanillaRoot.GetComponentsInChildren<Button>(true))
      {
        if(!button.gameObject.activeInHierarchy||button.gameObject==launch||button.gameObject==salvageLaunch)continue;
        TMP_Text label=button.GetComponentInChildren<TMP_Text>(true);
        if((label&&string.Equals(label.text.Trim(),"VNEI",System.StringComparison.OrdinalIgnoreCase))||button.name.IndexOf("VNEI",System.StringComparison.OrdinalIgnoreCase)>=0)
        {
          Rect vneiRect=VanillaTabRect(button.GetComponent<RectTransform>());
          if(Mathf.Abs(vneiRect.y-sourceRect.y)<sourceRect.height)leftAnchor=vneiRect;
        }
      }
      float leftEdge=leftAnchor.xMax+gap;
      int count=(launch.activeSelf?1:0)+(salvageLaunch&&salvageLaunch.activeSelf?1:0);if(count==0)return;
      // The space left is shared among the visible tabs, but no tab is wider than the stock one.
      // With width 1000, left edge 600, gap 8 and two tabs, each could get 192 but is capped at
      // the stock width.
      float width=Mathf.Min(sourceRect.width,Mathf.Max(1,(vanillaRoot.rect.width-leftEdge-8-gap*(count-1))/count));
      if(launch.activeSelf){Position(launch,new Rect(leftEdge,sourceRect.y,width,sourceRect.height));FitVanillaTabText(launch);leftEdge+=width+gap;}
      if(salvageLaunch&&salvageLaunch.activeSelf){Position(salvageLaunch,new Rect(leftEdge,sourceRect.y,width,sourceRect.height));FitVanillaTabText(salvageLaunch);}
    }
    /// <summary>
    /// Stretches the label over the tab with a 5×2 inset, centred, auto-sized from 8 to 21 without
    /// wrapping.
    /// </summary>
    void FitVanillaTabText(GameObject tab)
    {
      TMP_Text text=tab.GetComponentInChildren<TMP_Text>(true);
      if(!text)return;
      RectTransform rect=text.rectTransform;rect.anchorMin=Vector2.zero;rect.anchorMax=Vector2.one;rect.offsetMin=new Vector2(5,2);rect.offsetMax=new Vector2(-5,-2);
      text.alignment=TextAlignmentOptions.Center;text.margin=Vector4.zero;
      text.enableAutoSizing=true;text.fontSizeMin=8;text.fontSizeMax=21;text.textWrappingMode=TextWrappingModes.NoWrap;text.overflowMode=TextOverflowModes.Ellipsis;
      text.characterSpacing=0;text.lineSpacing=0;text.paragraphSpacing=0;
    }
    /// <summary>
    /// Runs every frame in dismantle mode. Any difference in count or entry from the snapshot
    /// redraws the list and details; otherwise the details are redrawn only when the selected
    /// item's in-use state flips. The action button's interactable state is refreshed every frame
    /// so Busy changes apply at once.
    /// </summary>
    void RefreshSalvageInventory()
    {
      if(!salvageMode||!details||!listContent)return;
      Player player=Player.m_localPlayer;if(!player)return;
      List<ItemDrop.ItemData> items=player.GetInventory().GetAllItems();bool changed=items.Count!=salvageItems.Count;
      for(int i=0;!changed&&i<items.Count;i++)changed=!salvageItems[i].Matches(items[i]);
      if(changed){RenderSalvageList();RenderSalvageDetails();}
      else if(selected!=null&&salvageWasInUse!=SalvageSystem.InUse(player,selected))RenderSalvageDetails();
      if(salvageAction)salvageAction.interactable=!salvageWasInUse&&!ProtectionIdols.Busy();
    }
    bool SalvageStationOpen()
    {
      // Needs station limits and the dismantle system active, a living local player who is not
      // teleporting, and the inventory open.
      Player player=Player.m_localPlayer;if(!StationLimits.Active||!SalvageSystem.Ready||!player||player.IsDead()||player.IsTeleporting()||!InventoryGui.IsVisible())return false;
      CraftingStation station=player.GetCurrentCraftingStation();
      // Allows one unit beyond the station's use distance.
      return station&&Vector3.Distance(player.transform.position,station.transform.position)<=station.m_useDistance+1;
    }
    static string SalvageTitle{get=>BattleElement.Local("DISMANTLE","РАЗБОРКА","РОЗБИРАННЯ");}
    /// <summary>
    /// Hides the dismantle tab when it isn't available. Otherwise it recreates the tab whenever the
    /// idol tab has moved to another parent and places it 8 units to the right with the same size.
    /// In SeneaLUI it wraps to a new row, 42 units lower at x 8, when it would overrun the strip.
    /// Vanilla placement is then redone by LayoutVanillaTabs.
    /// </summary>
    void UpdateSalvageButton(bool available)
    {
      if(!available||!launch||!SalvageSystem.Ready){if(salvageLaunch)salvageLaunch.SetActive(false);return;}
      if(!salvageLaunch||salvageLaunch.transform.parent!=launch.transform.parent)
      {
        if(salvageLaunch)Destroy(salvageLaunch);
        salvageLaunch=Button(launch.transform.parent,SalvageTitle,new Rect(0,0,150,36),OpenSalvage).gameObject;salvageLaunch.name="VUU_SalvageTab";
      }
      salvageLaunch.SetActive(true);
      RectTransform protectionRect=launch.GetComponent<RectTransform>(),salvageRect=salvageLaunch.GetComponent<RectTransform>();
      salvageRect.anchorMin=protectionRect.anchorMin;salvageRect.anchorMax=protectionRect.anchorMax;salvageRect.pivot=protectionRect.pivot;salvageRect.sizeDelta=protectionRect.sizeDelta;
      salvageRect.anchoredPosition=protectionRect.anchoredPosition+new Vector2(protectionRect.rect.width+8,0);
      if(currentInterface==ProtectionInterface.SeneaLUI)
      {
        if(protectionRect.parent is RectTransform tabRoot&&salvageRect.anchoredPosition.x+salvageRect.rect.width>tabRoot.rect.width-8)salvageRect.anchoredPosition=new Vector2(8,protectionRect.anchoredPosition.y-42);
        salvageLaunch.GetComponent<Image>().color=Color.clear;
      }
      TMP_Text text=salvageLaunch.GetComponentInChildren<TMP_Text>();text.text=SalvageTitle;text.color=new Color(.25f,.9f,.35f);
      text.enableAutoSizing=true;text.fontSizeMin=10;text.fontSizeMax=currentInterface==ProtectionInterface.Vanilla?21:17;
      LayoutVanillaTabs();
    }
    /// <summary>
    /// Hides the legacy dismantle UI, enters dismantle mode and selects the first item that can be
    /// dismantled here.
    /// </summary>
    void OpenSalvage()
    {
      if(!SalvageStationOpen()||ProtectionIdols.Busy())return;
      if(!canvas)Build();AttachStationButton();SalvageSystem.HideLegacy();
      salvageMode=true;Open=true;confirm=false;query="";message="";
      selected=Player.m_localPlayer.GetInventory().GetAllItems().FirstOrDefault(SalvageSystem.AvailableHere);
      RenderSalvage();
    }
    /// <summary>
    /// An item is selectable only if it can be dismantled here and is not in use by the player.
    /// </summary>
    bool SalvageSelectable(ItemDrop.ItemData item)
    {
      return SalvageSystem.AvailableHere(item)&&!SalvageSystem.InUse(Player.m_localPlayer,item);
    }
    /// <summary>
    /// Rebuilds the whole dismantle window. Docked, it fills the host root with 8-unit insets below
    /// the content top; floating on the 1920×1080 overlay it keeps 450/60 margins, leaving
    /// 1020×960. The fixed 940×900 panel is anchored top-centre and scaled by Fit.
    /// </summary>
    void RenderSalvage()
    {
      if(modal){modal.SetActive(false);Destroy(modal);}
      bool vanilla=currentInterface==ProtectionInterface.Vanilla;
      Transform owner=vanilla?(vanillaRoot?vanillaRoot:canvas.transform):(stationTabRoot?stationTabRoot:canvas.transform);
      modal=Box(owner,new Rect(0,0,940,900),ink);
      modal.name=vanilla?"VUU_VanillaSalvage":"VUU_SeneaLSalvage";
      RectTransform modalRect=modal.GetComponent<RectTransform>();
      modalRect.anchorMin=Vector2.zero;modalRect.anchorMax=Vector2.one;
      bool attached=vanilla?vanillaRoot!=null:stationTabRoot!=null;
      float contentTop=vanilla?VanillaContentTop():60;
      // In SeneaLUI the content starts at least 45 below the dismantle tab, which may have wrapped
      // to a second row; a tab at y -42 gives 87.
      if(!vanilla&&salvageLaunch)contentTop=Mathf.Max(contentTop,-salvageLaunch.GetComponent<RectTransform>().anchoredPosition.y+45);
      modalRect.offsetMin=attached?new Vector2(8,8):new Vector2(450,60);
      modalRect.offsetMax=attached?new Vector2(-8,-contentTop):new Vector2(-450,-60);
      panel=Box(modal.transform,new Rect(0,0,940,900),ink).transform;
      RectTransform panelRect=panel.GetComponent<RectTransform>();panelRect.anchorMin=panelRect.anchorMax=new Vector2(.5f,1);panelRect.pivot=new Vector2(.5f,1);panelRect.anchoredPosition=Vector2.zero;
      Text(panel,SalvageTitle,new Rect(8,4,680,38),26).color=new Color(.25f,.9f,.35f);
      Button(panel,BattleElement.Local("Close","Закрыть","Закрити"),new Rect(765,4,165,38),Close);
      CreateSearch(new Rect(8,52,922,44),BattleElement.Local("Search items…","Поиск предметов…","Пошук предметів…"));
      listContent=SalvageScroll(new Rect(8,110,330,780),"VUU_SalvageItems",330);
      details=SalvageScroll(new Rect(354,110,576,780),"VUU_SalvageReturns",576);
      RenderSalvageList();RenderSalvageDetails();Fit();
    }
    /// <summary>
    /// The content starts at the viewport height; RenderSalvageDetails later stretches the details
    /// content to fit its rows.
    /// </summary>
    Transform SalvageScroll(Rect rect,string name,float width)
    {
      GameObject box=Box(panel,rect,ink);box.name=name;box.AddComponent<RectMask2D>();
      ScrollRect scroll=box.AddComponent<ScrollRect>();scroll.horizontal=false;scroll.movementType=ScrollRect.MovementType.Clamped;scroll.scrollSensitivity=300;scroll.viewport=box.GetComponent<RectTransform>();
      Transform content=Box(box.transform,new Rect(0,0,width,rect.height),Color.clear).transform;scroll.content=content.GetComponent<RectTransform>();
      return content;
    }
    /// <summary>
    /// Stacks a wrapped line and returns the next y, with the line at least 30 high. A preferred
    /// height of 52 gives 60, so the next line starts 66 lower. The font size is reset to undo
    /// Text's scaling.
    /// </summary>
    float SalvageText(string text,float y,float size,Color color)
    {
      TextMeshProUGUI t=Text(details,text,new Rect(8,y,552,40),size);
      t.fontSize=size;t.color=color;t.textWrappingMode=TextWrappingModes.Normal;t.overflowMode=TextOverflowModes.Overflow;
      float h=Mathf.Max(30,t.GetPreferredValues(t.text,552,Mathf.Infinity).y+8);Position(t.gameObject,new Rect(8,y,552,h));return y+h+6;
    }
    /// <summary>
    /// Rebuilds the details. A selection that has left the inventory or can no longer be dismantled
    /// here is cleared and both panes are redrawn; the nested call stops because selected is then
    /// null.
    /// </summary>
    void RenderSalvageDetails()
    {
      if(!details)return;
      salvageAction=null;
      Clear(details);
      float y=8;
      if(message.Length>0)y=SalvageText(message,y,21,gold);
      if(selected==null){SalvageText(BattleElement.Local("Select an item on the left.","Выберите предмет слева.","Виберіть предмет ліворуч."),y,23,gold);return;}
      if(!Player.m_localPlayer.GetInventory().ContainsItem(selected)||!SalvageSystem.AvailableHere(selected)){selected=null;RenderSalvageList();RenderSalvageDetails();return;}
      Icon(details,selected,new Rect(8,y,76,76));TextMeshProUGUI name=Text(details,ItemName(selected),new Rect(96,y,464,76),25);name.fontSize=25;name.textWrappingMode=TextWrappingModes.Normal;y+=90;
      y=SalvageText(BattleElement.Local("Materials returned (base 50%):","Возврат материалов (базовые 50%):","Повернення матеріалів (базові 50%):"),y,23,gold);
      foreach(SalvageSystem.Row row in SalvageSystem.Rows(selected))
      {
        // The talent line appears only when the material has a positive chance and extra units; a
        // chance of .125 prints "12.5%".
        float chance=SalvageSystem.Chance(SalvageSystem.Id(row.Item.m_itemData));string text=ItemName(row.Item.m_itemData)+" ×"+row.Base;
        if(chance>0&&row.Extra>0)text+="\n"+BattleElement.Local("Talent: ","Талант: ","Талант: ")+(chance*100).ToString("0.##")+"% "+BattleElement.Local("for each of ","за каждую из ","за кожну з ")+row.Extra;
        y=SalvageText(text,y,21,gold);
      }
      y=SalvageText(BattleElement.Local("Older items without expense history use estimated costs. The selected item or stack is consumed. Materials that do not fit are dropped near you.","Для старых предметов без истории используются расчётные затраты. Выбранный предмет или стопка будут разобраны. Не поместившиеся материалы выпадут рядом с вами.","Для старих предметів без історії використовуються розрахункові витрати. Вибраний предмет або стос буде розібрано. Матеріали, що не вмістилися, випадуть поруч із вами."),y+10,18,muted);
      salvageWasInUse=SalvageSystem.InUse(Player.m_localPlayer,selected);
      if(salvageWasInUse)y=SalvageText(BattleElement.Local("Unequip this item and move it out of the hotbar/equipment slots before dismantling.","Перед разборкой снимите предмет и перенесите его с панели быстрого доступа или из ячейки снаряжения в инвентарь.","Перед розбиранням зніміть предмет і перенесіть його з панелі швидкого доступу або комірки спорядження до інвентарю."),y,20,new Color(1,.6f,.25f));
      // The click handler checks selectability again, because the item may have been equipped or
      // moved since the render. A success clears the selection; either way the message is kept for
      // the next draw.
      Button action=Button(details,BattleElement.Local("Dismantle","Разобрать","Розібрати"),new Rect(8,y+12,552,58),()=>{
        if(selected==null||!SalvageSelectable(selected))return;
        bool done=SalvageExecution.Execute(Player.m_localPlayer,selected);
        message=done?BattleElement.Local("Item dismantled.","Предмет разобран.","Предмет розібрано."):BattleElement.Local("Unable to dismantle the item. Check free inventory space.","Не удалось разобрать предмет. Проверьте свободное место в инвентаре.","Не вдалося розібрати предмет. Перевірте вільне місце в інвентарі.");
        if(done)selected=null;RenderSalvageList();RenderSalvageDetails();
      });
      salvageAction=action;
      action.GetComponent<Image>().color=new Color(.17f,.4f,.18f);action.interactable=!ProtectionIdols.Busy()&&!salvageWasInUse;
      // Content height covers the rows plus room for the button, with at least the 780-unit
      // viewport.
      details.GetComponent<RectTransform>().sizeDelta=new Vector2(576,Mathf.Max(780,y+90));
    }
    /// <summary>
    /// Idols of tier n in stock for the current family and source.
    /// </summary>
    int Count(int n) { return IdolFusion.Count(Player.m_localPlayer.GetInventory(), n, battle, blood); }
    /// <summary>
    /// Rebuilds the idol window. Vanilla docks a 1070-wide page over the crafting panel: a sidebar
    /// (mode, filters, fusion, close) beside the search, the item list and the details. Other
    /// interfaces use the 940×900 panel: search, a row of the same buttons, list and details. The
    /// dismantle and fusion pages have their own builders; Fit scales the result.
    /// </summary>
    void Render()
    {
      if (salvageMode) { RenderSalvage(); return; }
      if (modal) { modal.SetActive(false); Destroy(modal); }
      bool vanilla = currentInterface == ProtectionInterface.Vanilla;
      Transform owner = vanilla ? (vanillaRoot ? vanillaRoot : canvas.transform) : (stationTabRoot ? stationTabRoot : canvas.transform);
      modal = Box(owner, new Rect(0, 0, 940, 900), ink); modal.name = fusionHelp ? "VUU_IdolFusion" : "VUU_IdolWindow";
      RectTransform modalRect = modal.GetComponent<RectTransform>(); modalRect.anchorMin = Vector2.zero; modalRect.anchorMax = Vector2.one;
      bool attached = owner != canvas.transform;
      modalRect.offsetMin = attached ? new Vector2(8, 8) : new Vector2(450, 60);
      modalRect.offsetMax = attached ? new Vector2(-8, vanilla ? -VanillaContentTop() : -60) : new Vector2(-450, -60);
      vanilla &= !fusionHelp;
      panel = Box(modal.transform, new Rect(0, 0, vanilla ? 1070 : 940, 900), ink).transform;
      RectTransform panelRect = panel.GetComponent<RectTransform>(); panelRect.anchorMin = panelRect.anchorMax = new Vector2(.5f, 1); panelRect.pivot = new Vector2(.5f, 1); panelRect.anchoredPosition = Vector2.zero;
      listContent = details = null;
      if (fusionHelp) { RenderFusion(); Fit(); return; }
      if (vanilla) { Box(panel, new Rect(0, 0, 220, 900), ink).name = "VanillaSidebar"; Box(panel, new Rect(235, 0, 825, 900), ink).name = "VanillaMain"; }
      // Vanilla stacks the controls in the sidebar; other interfaces line them up under the search.
      Rect Control(int i) => vanilla ? new Rect(8, 8 + i * 64, 204, 56) : new Rect(i * 157, 50, 151, 40);
      Button(panel, battle ? "Battle (Сражение) ⇄" : "Protection (Защита) ⇄", Control(0), () => SetBattle(!battle));
      string[] filters = { "All (Все)", "Weapons (Оружие)", "Armor & shields\n(Броня и щиты)" };
      for (int i = 0; i < filters.Length; i++) { int f = i; Button(panel, filters[i], Control(i + 1), () => { filter = f; RenderList(); }); }
      Button(panel, "Fuse idols (Объединить идолы)", vanilla ? new Rect(8, 650, 204, 56) : Control(4), () => { fusionHelp = true; message = ""; Render(); }).interactable = IdolFusion.Available();
      Button(panel, "Close (Закрыть)", vanilla ? new Rect(8, 835, 204, 56) : Control(5), Close).name = vanilla ? "VanillaClose" : "VUU_Close";
      if (vanilla) { Text(panel, "Quality 4+\nOne idol total\n(Уровень 4+\nВсего один идол)", new Rect(8, 8 + 4 * 64, 204, 120), 18); CreateSearch(new Rect(235, 8, 825, 44), "Search item… (Поиск предмета…)"); }
      else Search();
      listContent = SalvageScroll(vanilla ? new Rect(235, 59, 825, 132) : new Rect(0, 100, 310, 790), vanilla ? "VanillaItemsViewport" : "VUU_IdolItems", vanilla ? 825 : 310);
      details = SalvageScroll(vanilla ? new Rect(235, 206, 825, 680) : new Rect(330, 100, 610, 790), vanilla ? "VanillaDetailsViewport" : "VUU_IdolDetails", 610);
      if (vanilla) StyleVanillaSidebar();
      RenderList(); RenderDetails(); Fit();
    }
    /// <summary>
    /// One list row: the item's icon and a button with the label that runs the action.
    /// </summary>
    void Row(ItemDrop.ItemData item, string label, float y, float width, UnityAction action)
    {
      Icon(listContent, item, new Rect(0, y, 56, 56));
      Button(listContent, label, new Rect(60, y, width - 64, 56), action);
    }
    /// <summary>
    /// Lists the eligible items that fit the filter and the search, with their quality; an item
    /// under quality 4 shows that requirement. A click selects the item. In dismantle mode the
    /// dismantle list is drawn instead.
    /// </summary>
    void RenderList()
    {
      if (salvageMode) { RenderSalvageList(); return; }
      if (!listContent) return;
      Clear(listContent);
      List<ItemDrop.ItemData> all = Player.m_localPlayer.GetInventory().GetAllItems().Where(ProtectionIdols.Eligible).ToList();
      List<ItemDrop.ItemData> shown = all.Where(x => VanillaCategory(x, filter) && ItemName(x).IndexOf(query, System.StringComparison.OrdinalIgnoreCase) >= 0).ToList();
      float width = listContent.GetComponent<RectTransform>().sizeDelta.x, y = 0;
      if (shown.Count == 0) { Text(listContent, all.Count == 0 ? "No equipment (Нет снаряжения)" : "No matching equipment\n(Нет подходящего снаряжения)", new Rect(8, 8, width - 16, 60), 18); y = 76; }
      foreach (ItemDrop.ItemData item in shown)
      {
        ItemDrop.ItemData row = item;
        Row(item, ItemName(item) + "\n" + (item.m_quality < 4 ? "Requires quality 4 or higher\n(Требуется качество 4 или выше)" : "Quality (Качество) " + item.m_quality), y, width, () => { selected = row; confirm = false; message = ""; RenderDetails(); });
        y += 62;
      }
      listContent.GetComponent<RectTransform>().sizeDelta = new Vector2(width, Mathf.Max(56, y));
    }
    /// <summary>
    /// Shows the selected item and the idol choice: the tiers with their stock (those this station
    /// cannot use are greyed out), the tier's station, one damage type per slot (the effect in
    /// battle mode, each press picks the next), the idol source and the apply button. A bound item
    /// shows why it is refused instead, with a dispel button when a dispelling idol of its material
    /// is carried.
    /// </summary>
    void RenderDetails()
    {
      if (!details) return;
      Clear(details);
      float y = 0;
      if (message.Length > 0) { Text(details, message, new Rect(0, y, 610, 44), 18).color = new Color(1, .6f, .25f); y += 50; }
      Player player = Player.m_localPlayer; string key = battle ? BattleIdols.Key : ProtectionRules.Key;
      if (selected == null || !player.GetInventory().ContainsItem(selected)) { selected = null; Text(details, "Select equipment on the left\n(Выберите снаряжение слева)", new Rect(0, y, 610, 60), 20); y += 60; }
      else
      {
        Icon(details, selected, new Rect(0, y, 76, 76)); Text(details, ItemName(selected) + "\n" + "Quality (Качество): " + selected.m_quality, new Rect(90, y, 520, 76), 20); y += 90;
        if (ProtectionIdols.Blocks(selected, key))
        {
          Text(details, ProtectionIdols.Bound(selected) ? "Permanent protection already applied\n(Постоянная защита уже наложена)" : "Cannot apply another idol (Нельзя наложить ещё один идол)", new Rect(0, y, 610, 60), 20); y += 66;
          if (IdolCurse.ReadApplied(selected, key, out int bound) && player.GetInventory().GetAllItems().Any(x => ProtectionIdols.Prefab(x) == IdolCurse.Id(bound)))
          { Button(details, IdolCurse.Name() + " — " + L10n.Text(ProtectionRules.Names[bound]), new Rect(0, y, 610, 50), () => { IdolCurse.Dispel(player, selected, key, out message); RenderList(); RenderDetails(); }); y += 56; }
        }
        else
        {
          Text(details, "Available (В наличии): ", new Rect(0, y, 610, 30), 18); y += 34;
          for (int t = 0; t < 8; t++)
          {
            int n = t;
            Button(details, ProtectionRules.Names[t] + " ×" + Count(t), new Rect(t % 4 * 153, y + t / 4 * 46, 149, 42), () => { tier = n; choices = battle ? new[] { 0 } : Enumerable.Range(0, ProtectionRules.Slots[n].Length).ToArray(); confirm = false; RenderDetails(); }).interactable = ProtectionIdols.CanUseIdol(player.GetCurrentCraftingStation(), t);
          }
          y += 96;
          Text(details, "Requires (Требуется): " + ProtectionIdols.StationRequirement(tier) + " · " + ProtectionRules.Names[tier], new Rect(0, y, 610, 30), 18); y += 36;
          Text(details, "Damage type (Тип урона)", new Rect(0, y, 610, 30), 18); y += 34;
          for (int i = 0; i < choices.Length; i++)
          {
            int slot = i;
            Button(details, battle ? Damage(choices[i]) + ": +" + BattleIdols.Amounts[tier] + (choices[i] < 4 ? "%" : "") : Degree(ProtectionRules.Slots[tier][i]) + " — " + Damage(choices[i]), new Rect(0, y, 610, 42), () => { choices[slot] = (choices[slot] + 1) % (battle ? BattleIdols.Effects.Length : ProtectionRules.Types.Length); confirm = false; RenderDetails(); });
            y += 48;
          }
          SourceChoice(y); y += currentInterface == ProtectionInterface.Vanilla ? 152 : 94;
          Button(details, confirm ? (blood ? "Confirm — 100% (Подтвердить)" : "Confirm permanent choice (Подтвердите постоянный выбор)") : battle ? "Apply battle idol (Наложить идол сражения)" : "Apply protection (Наложить защиту)", new Rect(0, y, 610, 52), Confirm).interactable = !ProtectionIdols.Busy(); y += 58;
          Text(details, BattleElement.Slots(selected), new Rect(0, y, 610, 40), 16).color = muted; y += 46;
        }
      }
      details.GetComponent<RectTransform>().sizeDelta = new Vector2(610, y + 20);
      if (currentInterface == ProtectionInterface.Vanilla) FitVanillaDetails();
    }
    /// <summary>
    /// The first press asks for confirmation. The second checks the choice and applies the idol
    /// through IdolChance.Attempt, which consumes it and writes the stamp, or the curse on a failed
    /// roll. A refusal changes nothing and says why.
    /// </summary>
    void Confirm()
    {
      if (!confirm) { confirm = true; message = ""; RenderDetails(); return; }
      confirm = false;
      Player player = Player.m_localPlayer; string key = battle ? BattleIdols.Key : ProtectionRules.Key;
      ItemDrop.ItemData idol = ProtectionIdols.Carried(player.GetInventory(), CurrentIdol(tier));
      if (ProtectionIdols.Busy()) message = "Please wait (Подождите)";
      else if (selected == null || !player.GetInventory().ContainsItem(selected)) message = "Item or selection is no longer valid. (Предмет или выбор больше не подходит.)";
      else if (selected.m_quality < 4) message = "Requires quality 4 (Нужен уровень 4)";
      else if (ProtectionIdols.Blocks(selected, key)) message = "Cannot apply another idol (Нельзя наложить ещё один идол)";
      else if (!ProtectionIdols.CanUseIdol(player.GetCurrentCraftingStation(), tier)) message = "Station is not ready (Станция не готова)";
      else if (!battle && choices.Distinct().Count() != choices.Length) message = "Choose a different damage type for each row (Выберите разные типы урона)";
      else if (!battle && !ProtectionIdols.Improves(selected, tier, choices)) message = "Choose another damage type: resistance is already equal or stronger. (Выберите другой тип урона: сопротивление уже такое же или сильнее.)";
      else if (idol == null) message = battle ? "Battle idol missing (Нет идола сражения)" : "The selected protection idol is missing. (Выбранного идола защиты нет.)";
      else
      {
        bool done = IdolChance.Attempt(player, selected, idol, key, battle ? BattleIdols.Encode(tier, choices[0]) : ProtectionRules.Encode(tier, choices), out string result);
        message = done ? (battle ? "Idol applied (Идол наложен)" : "Protection applied (Защита наложена)") : result.Length > 0 ? result : "Could not consume idol (Не удалось использовать идол)";
      }
      RenderList(); RenderDetails();
    }
    /// <summary>
    /// The fusion page: found or Blood of the Fallen idols, the tier with its stock, what fusing it
    /// consumes and the battle odds of that mix, the confirm button, and the rules beside them.
    /// </summary>
    void RenderFusion()
    {
      Inventory inventory = Player.m_localPlayer.GetInventory();
      Text(panel, "IDOL FUSION (ОБЪЕДИНЕНИЕ ИДОЛОВ)", new Rect(0, 0, 700, 40), 26);
      Button(panel, "Back (Назад)", new Rect(760, 0, 180, 40), () => { fusionHelp = false; message = ""; Render(); });
      Button(panel, bloodFusion ? "Blood of the Fallen — 100% (Кровь Падшего)" : L10n.Choose("Found idol", "Найденный идол"), new Rect(0, 50, 330, 44), () => { bloodFusion = !bloodFusion; message = ""; Render(); });
      for (int t = 0; t < 8; t++) { int n = t; Button(panel, ProtectionRules.Names[t] + " ×" + IdolFusion.Total(inventory, t, bloodFusion), new Rect(0, 104 + t * 48, 330, 42), () => { tier = n; message = ""; Render(); }).interactable = IdolFusion.Required(t, bloodFusion) > 0; }
      var plan = IdolFusion.Plan(inventory, tier, bloodFusion);
      int battles = plan.Where(x => ProtectionIdols.Prefab(x.Key) == IdolFusion.InputId(tier, true, bloodFusion)).Sum(x => x.Value);
      Text(panel, ProtectionRules.Names[tier] + "\n" + "Consumed (Будет потрачено): " + IdolFusion.Required(tier, bloodFusion) + "\n" + "Battle (Сражение)" + ": " + IdolFusion.BattlePercent(plan.Sum(x => x.Value) - battles, battles) + "%\n" + "Same type: 100%. Mixed: +10 points per extra idol, up to 90%.\n(Один тип: 100%. Смесь: +10 пунктов за перевес, до 90%.)", new Rect(0, 494, 330, 150), 18);
      Button(panel, "Confirm fusion (Подтвердить)", new Rect(0, 650, 330, 50), () => { IdolFusion.Combine(tier, out message, bloodFusion); Render(); }).interactable = IdolFusion.Available();
      if (message.Length > 0) Text(panel, message, new Rect(0, 710, 330, 80), 18).color = new Color(1, .6f, .25f);
      RenderFusionHelp();
    }
    /// <summary>
    /// Lists the items that can be dismantled here and match the search, and takes the inventory
    /// snapshot that RefreshSalvageInventory compares against.
    /// </summary>
    void RenderSalvageList()
    {
      if (!listContent) return;
      Clear(listContent);
      List<ItemDrop.ItemData> items = Player.m_localPlayer.GetInventory().GetAllItems();
      salvageItems.Clear(); foreach (ItemDrop.ItemData item in items) salvageItems.Add(new SalvageItemState { Item = item, Stack = item.m_stack, Quality = item.m_quality });
      float y = 0;
      foreach (ItemDrop.ItemData item in items.Where(x => SalvageSystem.AvailableHere(x) && ItemName(x).IndexOf(query, System.StringComparison.OrdinalIgnoreCase) >= 0).ToList())
      {
        ItemDrop.ItemData row = item;
        Row(item, ItemName(item) + (item.m_stack > 1 ? " ×" + item.m_stack : "") + "\n" + "Quality (Качество) " + item.m_quality, y, 330, () => { selected = row; message = ""; RenderSalvageDetails(); });
        y += 62;
      }
      listContent.GetComponent<RectTransform>().sizeDelta = new Vector2(330, Mathf.Max(780, y));
    }
    /// <summary>
    /// Clears the sprite so the button shows flat red. With white as the normal tint, the image
    /// colour shows unchanged, while hover and press brighten or darken it.
    /// </summary>
    void RedThreat(Button button)
    {
      Image image=button.targetGraphic as Image;
      if(image){image.sprite=null;image.type=Image.Type.Simple;image.color=new Color(.66f,.08f,.09f,1);}
      button.transition=Selectable.Transition.ColorTint;
      ColorBlock colors=button.colors;colors.normalColor=Color.white;colors.highlightedColor=new Color(1.25f,1.25f,1.25f,1);colors.pressedColor=new Color(.7f,.7f,.7f,1);colors.selectedColor=colors.highlightedColor;button.colors=colors;
      TMP_Text text=button.GetComponentInChildren<TMP_Text>(true);if(text)text.color=new Color(1,.94f,.82f,1);
    }
}
