/*
 * Builds and drives the on-screen window for applying protection and battle idols while the player
 * stands at a qualifying crafting station. Update is the hub: once a second it decides which host
 * interface to use, the native station tab row or the game's own crafting panel. When that choice
 * changes it tears down the window and launch button. It also attaches or repositions the launch
 * button each second, closes the window on leaving the station, and handles the F8, Escape and
 * click-away shortcuts. The window, its button and the tab underline are plain uGUI objects built
 * by Box, Position, Text and Button, all placed by top-left Rects in a 1920x1080 design space. Fit
 * and FitVanillaDetails rescale and reflow that layout. OpenWindow and Close share the static Open
 * flag and reset the selection, tier, choice and confirmation state before Render runs.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimUltimateUpgrades
{
    public partial class ProtectionIdolUI : MonoBehaviour
    {
        /// <summary>
        /// Public static so other code can test whether the window is showing; OpenWindow sets it,
        /// and Close and OnDestroy clear it.
        /// </summary>
        public static bool Open;
        /// <summary>
        /// Assigned in Awake; OnDestroy clears it only when it still points at this component, so a
        /// newer instance is not unregistered.
        /// </summary>
        internal static ProtectionIdolUI Instance;
        /// <summary>
        /// canvas is the overlay root made by Build and kept across scene loads; modal is the
        /// window, launch the button that opens it, underline a gold bar on the station tab, and
        /// damagePicker exists only while a picker is shown.
        /// </summary>
        GameObject canvas, modal, launch, underline, damagePicker;
        /// <summary>
        /// While the damage picker is open, the ScrollRect behind it and its former enabled state
        /// are held here so CloseDamagePicker can restore it.
        /// </summary>
        ScrollRect pickerParentScroll;
        bool pickerScrollWasEnabled;
        /// <summary>
        /// stationTabRoot is the parent of a tab0..tab7 row found in the scene; vanillaRoot is the
        /// game's crafting panel while active. Both are cleared when the interface changes so they
        /// are looked up again.
        /// </summary>
        RectTransform stationTabRoot, vanillaRoot;
        /// <summary>
        /// Only CanvasGroups added by this class to native tab underlines are recorded here;
        /// LateUpdate hides them and Close restores alpha and destroys them.
        /// </summary>
        readonly List<CanvasGroup> hiddenUnderlines = new List<CanvasGroup>();
        /// <summary>
        /// stationState holds "stationName:level" of the current crafting station; a change is
        /// detected once a second and re-renders the open window.
        /// </summary>
        string message = "", query = "", stationState = "";
        /// <summary>
        /// The interface the current window and button were built for; when detectedInterface
        /// differs, Update discards both and rebuilds for the new one.
        /// </summary>
        ProtectionInterface currentInterface;
        /// <summary>
        /// Cached font for new text; reset to the TMP default on an interface switch and replaced
        /// by a native font when one is found.
        /// </summary>
        TMP_FontAsset uiFont;
        readonly Color gold = new(.84f, .7f, .43f, 1f), ink = new(.095f, .077f, .055f, 1f),
            muted = new(.64f, .59f, .48f, 1f);

        /// <summary>
        /// Item the window works on; OpenWindow picks the first inventory item that is eligible,
        /// has quality 4 or more and is not blocked for the current idol family.
        /// </summary>
        ItemDrop.ItemData selected;
        /// <summary>
        /// Selected slot indices: a single 0 in battle mode, or 0..n-1 for the n slots of
        /// ProtectionRules.Slots[tier] in protection mode.
        /// </summary>
        int[] choices = new int[1];
        int tier, filter;
        /// <summary>
        /// confirm is cleared by nearly every state change so a pending confirmation has to be
        /// given again; blood picks the Blood of the Fallen idol over a found one; battle picks
        /// battle idols over protection idols.
        /// </summary>
        bool confirm, blood = true, battle;
        /// <summary>
        /// Unscaled-time deadlines: recipes refresh every 10 s, and the station button and
        /// interface probe run every 1 s. All start at 0, so the first Update runs each of them.
        /// </summary>
        float nextRecipes, nextStationButton, nextInterfaceProbe;
        ProtectionInterface detectedInterface;
        /// <summary>
        /// Last seen L10n.Language value; Update compares against it to notice a language switch.
        /// </summary>
        string languageRussian;
        Transform panel, listContent, details;
        /// <summary>
        /// bloodFusion switches RenderFusionHelp to the text for fusing Blood of the Fallen idols.
        /// </summary>
        bool fusionHelp, bloodFusion;

        /// <summary>
        /// Records the language and loads the word table before the first Update, so that first
        /// comparison does not trigger a needless reload.
        /// </summary>
        void Awake()
        {
            Instance = this;
            languageRussian = L10n.Language;
            L10n.Words();
        }

        void Update()
        {
            // Probing the interface once a second keeps the scene-wide search in
            // FindActiveSeneaPanel off the per-frame path.
            if (Time.unscaledTime >= nextInterfaceProbe)
            {
                nextInterfaceProbe = Time.unscaledTime + 1f;
                L10n.PatchSettings();
                // A null config entry defaults to the station tab interface; otherwise the
                // configured value is cast to the enum.
                detectedInterface = ProtectionIdols.Interface == null
                    ? ProtectionInterface.SeneaLUI
                    : (ProtectionInterface)ProtectionIdols.Interface.Value;
                // Falls back to the native crafting panel when the tab interface is configured but
                // the inventory is open and no active tab row exists, so the button still has a
                // host.
                if (detectedInterface == ProtectionInterface.SeneaLUI && InventoryGui.IsVisible() &&
                    !FindActiveSeneaPanel())
                    detectedInterface = ProtectionInterface.Vanilla;
            }
            // On a language change the words are reloaded, the tab label is rewritten, and an open
            // window is re-rendered in the new language.
            if (languageRussian != L10n.Language)
            {
                languageRussian = L10n.Language;
                L10n.Words();
                if (launch) FitTabLabel();
                if (Open) Render();
            }
            ProtectionInterface wanted = detectedInterface;
            // On an interface switch the window and button are destroyed rather than hidden,
            // because their look depends on the interface. The cached roots are cleared, and
            // nextStationButton is zeroed so the button is re-attached this same frame.
            if (wanted != currentInterface)
            {
                Close();
                if (modal)
                {
                    Destroy(modal);
                    modal = null;
                    panel = null;
                    details = null;
                    listContent = null;
                }
                if (launch)
                {
                    Destroy(launch);
                    launch = null;
                }
                stationTabRoot = null;
                vanillaRoot = null;
                underline = null;
                // Resetting the font lets the new interface pick up its own native font.
                uiFont = TMP_Settings.defaultFontAsset;
                currentInterface = wanted;
                nextStationButton = 0f;
            }
            // Recipes are refreshed at most every 10 s of unscaled time, so a paused game does not
            // stop the refresh.
            if (Time.unscaledTime >= nextRecipes) { nextRecipes = Time.unscaledTime + 10f; ProtectionIdols.Recipes(); }
            // Standing at the forge gates everything below: leaving it closes the window and hides
            // the button.
            bool station = ProtectionIdols.AtForge();
            if (!station && Open) Close();
            // The canvas is created lazily the first time the player is at a station.
            if (!canvas && station) Build();
            // Once a second the button is re-attached, since the native UI may have been rebuilt
            // or moved. The station name and level are then compared; a level change from 2 to 3,
            // for example, changes the string and re-renders with confirm cleared.
            if (station && Time.unscaledTime >= nextStationButton)
            {
                nextStationButton = Time.unscaledTime + 1f;
                AttachStationButton();
                CraftingStation cs = Player.m_localPlayer.GetCurrentCraftingStation();
                string state = cs.name + ":" + cs.GetLevel(true);
                if (state != stationState) { stationState = state; if (Open) { confirm = false; Render(); } }
            }
            if (launch) launch.SetActive(station);
            // F8 toggles the window; the else belongs to the inner if, so F8 does nothing away
            // from the station.
            if (station && Input.GetKeyDown(KeyCode.F8))
                if (Open) Close(); else OpenWindow();
            // Escape closes an open damage picker first; a second Escape closes the window.
            if (Open && Input.GetKeyDown(KeyCode.Escape))
                if (damagePicker) CloseDamagePicker(); else Close();
            // In native-panel mode, a click inside the crafting panel that hits neither the window
            // nor the launch button closes the window, so native tabs take over. All three tests
            // use the camera of vanillaRoot's canvas.
            if (Open && vanillaRoot && modal && Input.GetMouseButtonDown(0))
            {
                bool inVanilla = RectTransformUtility.RectangleContainsScreenPoint(vanillaRoot,
                    Input.mousePosition, CameraFor(vanillaRoot));
                bool inModal = RectTransformUtility.RectangleContainsScreenPoint(
                    modal.GetComponent<RectTransform>(), Input.mousePosition,
                    CameraFor(vanillaRoot));
                if (inVanilla && !inModal)
                    if (!launch || !RectTransformUtility.RectangleContainsScreenPoint(
                            launch.GetComponent<RectTransform>(), Input.mousePosition,
                            CameraFor(vanillaRoot)))
                        Close();
            }
            // In tab-row mode, clicking any active native tab tab0..tab7 closes the window and
            // leaves that tab in charge.
            if (Open && stationTabRoot && Input.GetMouseButtonDown(0))
            {
                for (int i = 0; i < 8; i++)
                {
                    RectTransform t = stationTabRoot.Find("tab" + i) as RectTransform;
                    if (t && t.gameObject.activeInHierarchy &&
                        RectTransformUtility.RectangleContainsScreenPoint(t, Input.mousePosition,
                            CameraFor(t)))
                    {
                        Close();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// RectangleContainsScreenPoint needs a null camera for overlay canvases and the canvas
        /// camera otherwise. Null is also returned when no parent Canvas exists.
        /// </summary>
        Camera CameraFor(Transform t)
        {
            Canvas owner = t.GetComponentInParent<Canvas>();
            return owner && owner.renderMode != RenderMode.ScreenSpaceOverlay
                ? owner.worldCamera : null;
        }

        /// <summary>
        /// Runs after the frame's Update calls: closes if the host root was deactivated, then
        /// re-sorts the window and button to the end of their siblings so they draw above native
        /// elements.
        /// </summary>
        void LateUpdate()
        {
            if (!Open || !modal) return;
            if (vanillaRoot && !vanillaRoot.gameObject.activeInHierarchy) { Close(); return; }
            if (stationTabRoot && !stationTabRoot.gameObject.activeInHierarchy) { Close(); return; }
            if (modal) modal.transform.SetAsLastSibling();
            if (launch) launch.transform.SetAsLastSibling();
            // Hides the native "u" underline of each tab by giving it a CanvasGroup at alpha 0. A
            // CanvasGroup that was already there is not in hiddenUnderlines and is left unchanged.
            if (stationTabRoot)
                for (int i = 0; i < 8; i++)
                {
                    Transform active = stationTabRoot.Find("tab" + i + "/u");
                    if (!active) continue;
                    CanvasGroup group = active.GetComponent<CanvasGroup>();
                    if (!group)
                    {
                        group = active.gameObject.AddComponent<CanvasGroup>();
                        hiddenUnderlines.Add(group);
                    }
                    if (hiddenUnderlines.Contains(group))
                        group.alpha = 0f;
                }
            // Fitting every frame makes the window follow resolution and panel size changes.
            Fit();
        }

        /// <summary>
        /// Close runs first so hidden native underlines get their alpha back before the objects are
        /// destroyed.
        /// </summary>
        void OnDestroy()
        {
            Close();
            if (Instance == this) Instance = null;
            Open = false;
            if (launch) Destroy(launch);
            if (modal) Destroy(modal);
            if (canvas) Destroy(canvas);
        }

        /// <summary>
        /// Overlay canvas with sorting order 32760, close to the 32767 maximum, so it draws above
        /// the game UI. The scaler's 1920x1080 reference makes every Rect in this class a
        /// design-pixel value.
        /// </summary>
        void Build()
        {
            canvas = new GameObject("VUU Protection UI", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            DontDestroyOnLoad(canvas);
            Canvas c = canvas.GetComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = 32760;
            CanvasScaler scaler = canvas.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            uiFont = TMP_Settings.defaultFontAsset;

            // Floating fallback button: x 720 plus width 480 ends at 1200, centring it on 960 of
            // the 1920-wide reference. AttachStationButton may immediately move or replace it.
            launch = Button(canvas.transform, "Protection (Защита) [F8]",
                new Rect(720f, 25f, 480f, 45f), OpenWindow).gameObject;
            AttachStationButton();

        }

        /// <summary>
        /// Searches every RectTransform, including inactive ones, for an active object named
        /// tab0..tab7 whose parent also holds tab0, tab1 and tabline, and returns that parent. The
        /// length check rejects names like "tab10". Returns null when none match.
        /// </summary>
        RectTransform FindActiveSeneaPanel()
        {
            RectTransform[] all = Resources.FindObjectsOfTypeAll<RectTransform>();
            foreach (RectTransform x in all)
                if (x.name.Length == 4 && x.name.StartsWith("tab", StringComparison.Ordinal) && x.name[3] >= '0' &&
                    x.name[3] <= '7' && x.gameObject.activeInHierarchy && x.parent &&
                    x.parent.Find("tab0") && x.parent.Find("tab1") && x.parent.Find("tabline"))
                    return x.parent as RectTransform;
            return null;
        }

        /// <summary>
        /// Tab-row path: the cached row is reused only while it stays active; otherwise it is found
        /// again with the same pattern as FindActiveSeneaPanel.
        /// </summary>
        void AttachStationButton()
        {
            if (!canvas) return;
            if (currentInterface == ProtectionInterface.Vanilla)
            {
                AttachVanillaButton();
                return;
            }
            if (stationTabRoot && !stationTabRoot.gameObject.activeInHierarchy) stationTabRoot = null;
            if (!stationTabRoot)
            {
                RectTransform[] all = Resources.FindObjectsOfTypeAll<RectTransform>();
                foreach (RectTransform x in all)
                    if (x.name.Length == 4 && x.name.StartsWith("tab", StringComparison.Ordinal) && x.name[3] >= '0' && x.name[3] <= '7' &&
                        x.gameObject.activeInHierarchy && x.parent && x.parent.Find("tab0") && x.parent.Find("tab1") &&
                        x.parent.Find("tabline"))
            {
                stationTabRoot = x.parent as RectTransform;
                // The first matching tab also lends its label font, so idol text matches the
                // native tabs.
                TextMeshProUGUI native = x.GetComponentInChildren<TextMeshProUGUI>(true);
                if (!native) break;
                uiFont = native.font;
                break;
            }
            }
            // With no tab row, a floating button on the overlay canvas is kept or created instead.
            if (!stationTabRoot)
            {
                if (!launch)
                    launch = Button(canvas.transform, "Protection (Защита) [F8]",
                        new Rect(720f, 25f, 480f, 45f), OpenWindow).gameObject;
                return;
            }
            // The button is rebuilt only when missing or parented elsewhere; otherwise it is just
            // repositioned below.
            if (!launch || launch.transform.parent != stationTabRoot)
            {
                if (launch) Destroy(launch);
                launch = Button(stationTabRoot, "IDOLS\n(ИДОЛЫ)", new Rect(0f, 0f, 150f, 36f), OpenWindow).gameObject;
                launch.name = "VUU_ProtectionTab";
                FitTabLabel();
                // Transparent hit target; the native station row supplies the visible tabs.
                launch.GetComponent<Image>().color = Color.clear;
                // A 2-unit bar at y 35 fills the bottom row of the 36-unit button. It ignores
                // raycasts so it never swallows clicks, and it starts visible only if the window
                // is already open.
                underline = Box(launch.transform, new Rect(0f, 35f, 150f, 2f), gold);
                underline.GetComponent<Image>().raycastTarget = false;
                underline.SetActive(Open);
            }
            // Places the button 8 units right of the rightmost active tab, at the height of the
            // last active tab in index order. For example, a tab at x 300 with width 150 gives
            // right 450, so the button sits at x 458. top is negated because Position negates y
            // again.
            float right = 0f, top = 0f;
            for (int i = 0; i < 8; i++)
            {
                RectTransform t = stationTabRoot.Find("tab" + i) as RectTransform;
                if (t && t.gameObject.activeSelf)
                {
                    right = Mathf.Max(right, t.anchoredPosition.x + t.rect.width);
                    top = -t.anchoredPosition.y;
                }
            }
            Position(launch, new Rect(right + 8f, top, 150f, 36f));
        }

        /// <summary>
        /// Replaces the two-line construction label with one localized word in red, auto-sized from
        /// 8 to 15 without wrapping and stretched over the button with a 3x1 inset. Needs launch to
        /// exist.
        /// </summary>
        void FitTabLabel()
        {
            TextMeshProUGUI label = launch.GetComponentInChildren<TextMeshProUGUI>();
            label.text = L10n.Text(L10n.Choose("IDOLS", "ИДОЛЫ"));
            label.color = new Color(1f, .12f, .12f, 1f);
            label.enableAutoSizing = true;
            label.fontSizeMin = 8f; label.fontSizeMax = 15f;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Overflow;
            label.alignment = TextAlignmentOptions.Center;
            label.margin = Vector4.zero;
            label.lineSpacing = 0f; label.paragraphSpacing = 0f; label.characterSpacing = 0f;
            RectTransform rect = label.rectTransform;
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(3f, 1f); rect.offsetMax = new Vector2(-3f, -1f);
        }

        /// <summary>
        /// Native-panel path: Harmony AccessTools reads the private crafting panel and upgrade tab
        /// fields from InventoryGui. The panel is the parent while active, otherwise the overlay
        /// canvas; an already-parented button is only repositioned.
        /// </summary>
        void AttachVanillaButton()
        {
            InventoryGui ui = InventoryGui.instance;
            if (!ui) return;
            RectTransform rootCandidate = AccessTools.Field(typeof(InventoryGui), "m_crafting").GetValue(ui) as RectTransform;
            Button source = AccessTools.Field(typeof(InventoryGui), "m_tabUpgrade").GetValue(ui) as Button;
            vanillaRoot = rootCandidate && rootCandidate.gameObject.activeInHierarchy ? rootCandidate : null;
            Transform root = vanillaRoot ? vanillaRoot : canvas.transform;
            if (launch && launch.transform.parent == root)
            {
                PositionVanillaTab(source);
                launch.transform.SetAsLastSibling();
                return;
            }
            if (launch) Destroy(launch);
            // The native upgrade tab's font is cached so later text matches it.
            if (source)
            {
                TMP_Text nativeText = source.GetComponentInChildren<TMP_Text>(true);
                if (nativeText) uiFont = nativeText.font;
            }
            launch = Button(root, "IDOLS\n(ИДОЛЫ)", new Rect(0f, 0f, 180f, 42f), OpenWindow).gameObject;
            launch.name = "VUU_VanillaProtection";
            FitTabLabel();
            // Copies the sprite, image type, tint and ColorBlock of the native upgrade tab so the
            // button looks like a native tab.
            if (source)
            {
                Image sourceImage = source.targetGraphic as Image;
                Image targetImage = launch.GetComponent<Image>();
                if (sourceImage)
                {
                    targetImage.sprite = sourceImage.sprite;
                    targetImage.type = sourceImage.type;
                    targetImage.color = sourceImage.color;
                }
                launch.GetComponent<Button>().colors = source.colors;
            }
            // The top-right anchoring is only the fallback placement, 30x25 in from the canvas
            // corner. PositionVanillaTab overrides it when both the panel and the native tab
            // exist.
            RectTransform lr = launch.GetComponent<RectTransform>();
            lr.anchorMin = lr.anchorMax = new Vector2(1f, 1f);
            lr.pivot = new Vector2(1f, 1f);
            lr.anchoredPosition = root == vanillaRoot
                ? new Vector2(-12f, -70f) : new Vector2(-30f, -25f);
            PositionVanillaTab(source);
            launch.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Takes the native tab's world corners (order: bottom-left, top-left, top-right,
        /// bottom-right) into panel space. Anchored top-left with a bottom-centre pivot, the button
        /// matches the tab's size and sits 6 units above its top edge. Subtracting xMin and yMax
        /// converts pivot-relative coordinates into top-left offsets; for example, corners at x
        /// -100 and 60 with xMin -500 give x = -20 + 500 = 480.
        /// </summary>
        void PositionVanillaTab(Button source)
        {
            if (!vanillaRoot || !source || !launch) return;
            Vector3[] corners = new Vector3[4];
            source.GetComponent<RectTransform>().GetWorldCorners(corners);
            Vector3 topLeft = vanillaRoot.InverseTransformPoint(corners[1]);
            Vector3 topRight = vanillaRoot.InverseTransformPoint(corners[2]);
            Vector3 bottomLeft = vanillaRoot.InverseTransformPoint(corners[0]);
            RectTransform rect = launch.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(.5f, 0f);
            rect.anchoredPosition = new Vector2((topLeft.x + topRight.x) * .5f - vanillaRoot.rect.xMin,
                topLeft.y - vanillaRoot.rect.yMax + 6f);
            rect.sizeDelta = new Vector2(topRight.x - topLeft.x, topLeft.y - bottomLeft.y);
        }

        /// <summary>
        /// Refuses to open away from the forge or while ProtectionIdols reports busy. It rebuilds
        /// the canvas if needed, re-attaches the button, resets the search, filter, message and
        /// confirmation, then chooses defaults and renders.
        /// </summary>
        void OpenWindow()
        {
            if (!ProtectionIdols.AtForge() || ProtectionIdols.Busy()) return;
            if (!canvas) Build();
            AttachStationButton();
            Open = true; confirm = false; message = ""; query = ""; filter = 0;
            List<ItemDrop.ItemData> items = Player.m_localPlayer.GetInventory().GetAllItems();
            // The blocking key depends on the idol family, so the family left from the previous
            // opening decides which items are skipped. selected stays null when nothing qualifies.
            selected = items.FirstOrDefault(x => ProtectionIdols.Eligible(x) && x.m_quality >= 4 &&
                !ProtectionIdols.Blocks(x, battle
                    ? "local.valheim.ultimateupgrades.battle.v1"
                    : "local.valheim.ultimateupgrades.protection.v1"));
            // Picks the lowest tier 0..7 that has idols in stock and is usable at this station;
            // FirstOrDefault yields 0 when no tier qualifies.
            tier = Enumerable.Range(0, 8).FirstOrDefault(x => Count(x) > 0 && ProtectionIdols.CanUseIdol(Player.m_localPlayer.GetCurrentCraftingStation(), x));
            choices = battle ? new[] { 0 } : Enumerable.Range(0, ProtectionRules.Slots[tier].Length).ToArray();
            Render();
        }

        /// <summary>
        /// The picker closes first so its parent scroll is re-enabled. Native underlines are
        /// restored and their added CanvasGroups removed. The window is only deactivated, not
        /// destroyed.
        /// </summary>
        void Close()
        {
            CloseDamagePicker();
            foreach (CanvasGroup group in hiddenUnderlines)
                if (group)
                {
                    group.alpha = 1f;
                    Destroy(group);
                }
            hiddenUnderlines.Clear();
            Open = false; confirm = false;
            if (modal) modal.SetActive(false);
            if (underline) underline.SetActive(false);
        }

        /// <summary>
        /// Every visual element starts as an Image child placed by a top-left Rect.
        /// </summary>
        GameObject Box(Transform parent, Rect r, Color color)
        {
            GameObject go = new GameObject("Panel", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            Position(go, r);
            go.GetComponent<Image>().color = color;
            return go;
        }

        /// <summary>
        /// Anchor and pivot at the parent's top-left make Rect.y grow downward; Rect(10, 20, w, h)
        /// becomes anchoredPosition (10, -20) with size (w, h).
        /// </summary>
        void Position(GameObject go, Rect r)
        {
            RectTransform t = go.GetComponent<RectTransform>();
            t.anchorMin = t.anchorMax = new Vector2(0f, 1f);
            t.pivot = new Vector2(0f, 1f);
            t.anchoredPosition = new Vector2(r.x, -r.y);
            t.sizeDelta = new Vector2(r.width, r.height);
        }

        /// <summary>
        /// Fallback chain, stopping at the first font found: the cached font, then the native
        /// upgrade tab's text, then any InventoryGui text with a font, then the TMP default. The
        /// winner is cached.
        /// </summary>
        TMP_FontAsset ResolveUIFont()
        {
            if (uiFont) return uiFont;
            Button source = NativeSource(false);
            TMP_Text text = source ? source.GetComponentInChildren<TMP_Text>(true) : null;
            if (text && text.font) uiFont = text.font;
            if (!uiFont && InventoryGui.instance)
                foreach (TMP_Text candidate in InventoryGui.instance.GetComponentsInChildren<TMP_Text>(true))
                    if (candidate.font) { uiFont = candidate.font; break; }
            if (!uiFont) uiFont = TMP_Settings.defaultFontAsset;
            return uiFont;
        }

        /// <summary>
        /// The object stays inactive until font, size and options are set, so the text component is
        /// first enabled fully configured.
        /// </summary>
        TextMeshProUGUI Text(Transform parent, string value, Rect r, float size)
        {
            GameObject go = new GameObject("Text", typeof(RectTransform));
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            Position(go, r);
            TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
            text.font = ResolveUIFont();
            // In native-panel mode, text inside the details area is enlarged by 1.55, turning 16
            // into 24.8. In the other mode the next line overrides it with max(18, size × 1.2): 16
            // becomes 19.2 and 12 becomes 18.
            text.fontSize = size * (currentInterface == ProtectionInterface.Vanilla && details && parent.IsChildOf(details) ? 1.55f : 1f);
            if (currentInterface != ProtectionInterface.Vanilla) text.fontSize = Mathf.Max(18f, size * 1.2f);
            text.color = gold;
            text.text = L10n.Text(value);
            // With rich text off, tags inside item names or labels are shown literally.
            text.richText = false;
            text.raycastTarget = false;
            text.overflowMode = currentInterface == ProtectionInterface.Vanilla
                ? TextOverflowModes.Overflow : TextOverflowModes.Ellipsis;
            if (currentInterface == ProtectionInterface.Vanilla)
                text.textWrappingMode = TextWrappingModes.Normal;
            // In native-panel mode the native tab's font, material and colour replace the gold
            // default.
            if (currentInterface == ProtectionInterface.Vanilla)
            {
                Button source = NativeSource(false);
                TMP_Text native = source ? source.GetComponentInChildren<TMP_Text>(true) : null;
                if (native) { text.font = native.font; text.fontSharedMaterial = native.fontSharedMaterial; text.color = native.color; }
            }
            go.SetActive(true);
            return text;
        }

        /// <summary>
        /// A dark box with a tint ColorBlock whose highlight above 1 brightens the image. The label
        /// is inset 6 by 2, at size 15 for buttons under 40 units high and 18 otherwise. In
        /// native-panel mode the look is then copied from the native upgrade tab.
        /// </summary>
        Button Button(Transform parent, string label, Rect r, UnityAction action)
        {
            GameObject go = Box(parent, r, new Color(.18f, .15f, .1f, 1f));
            if (currentInterface != ProtectionInterface.Vanilla)
                IdolSkin.Frame(go, new Color(.46f, .37f, .2f, 1f));
            Button b = go.AddComponent<Button>();
            b.targetGraphic = go.GetComponent<Image>();
            ColorBlock cb = b.colors;
            cb.highlightedColor = new Color(1.3f, 1.2f, .9f, 1f);
            cb.pressedColor = new Color(.8f, .7f, .5f, 1f);
            cb.disabledColor = new Color(.5f, .5f, .5f, .65f);
            b.colors = cb;
            b.onClick.AddListener(action);
            TextMeshProUGUI t = Text(go.transform, label, new Rect(6f, 2f, r.width - 12f, r.height - 4f), r.height < 40f ? 15 : 18);
            t.alignment = TextAlignmentOptions.Center;
            if (currentInterface == ProtectionInterface.Vanilla) NativeButton(b, false);
            return b;
        }

        /// <summary>
        /// A framed slot with the item sprite inset by 4 units and aspect preserved; a null item
        /// leaves the slot empty.
        /// </summary>
        void Icon(Transform parent, ItemDrop.ItemData item, Rect r)
        {
            GameObject go = Box(parent, r, new Color(.1f, .085f, .06f, 1f));
            if (currentInterface != ProtectionInterface.Vanilla)
                IdolSkin.Frame(go, new Color(.46f, .37f, .2f, 1f));
            if (item != null)
            {
                Image i = Box(go.transform, new Rect(4f, 4f, r.width - 8f, r.height - 8f), Color.white).GetComponent<Image>();
                i.sprite = item.GetIcon();
                i.preserveAspect = true;
                i.raycastTarget = false;
            }
        }

        /// <summary>
        /// Identifier of the tier-n idol for the active family, in the variant picked by blood.
        /// </summary>
        string CurrentIdol(int n) => IdolChance.Id(battle ? BattleIdols.Idol(n) : ProtectionRules.Idol(n), blood);

        /// <summary>
        /// Switching family rebuilds the choice list for the current tier and drops any pending
        /// confirmation or message.
        /// </summary>
        void SetBattle(bool value)
        {
            battle = value;
            confirm = false;
            message = "";
            choices = battle
                ? new[] { 0 }
                : Enumerable.Range(0, ProtectionRules.Slots[tier].Length).ToArray();
            Render();
        }

        string ItemName(ItemDrop.ItemData item) => L10n.Text(Localization.instance.Localize(item.m_shared.m_name));
        string Local(string token) => Localization.instance.Localize(token);
        /// <summary>
        /// Battle names come from BattleIdols.Tokens. Protection names are built as "$inventory_"
        /// plus the lowercased type name, so a type named "Fire" would look up "$inventory_fire".
        /// </summary>
        string Damage(int n) => battle
            ? Local(BattleIdols.Tokens[n])
            : Local("$inventory_" + ProtectionRules.Types[n].ToLowerInvariant());
        /// <summary>
        /// Only the values 5, 1 and 7 map to resistance tokens; every other value gets the normal
        /// token.
        /// </summary>
        string Degree(int n) => Local(n == 5 ? "$inventory_veryresistant" :
            n == 1 ? "$inventory_resistant" : n == 7 ? "$inventory_slightlyresistant" : "$inventory_normal");

        /// <summary>
        /// Native-panel layout, except the fusion window, is designed at a fixed width of 1070 and
        /// scaled to the root width. Height is divided by the scale so it fills the root after
        /// scaling. For example, a 1605x900 root gives scale 1.5 and height 600; the close button
        /// then sits 65 above the bottom and the details viewport is 214 shorter.
        /// </summary>
        void Fit()
        {
            if (!modal || !panel) return;
            RectTransform root = modal.GetComponent<RectTransform>();
            if (currentInterface == ProtectionInterface.Vanilla && modal.name != "VUU_IdolFusion")
            {
                const float exactWidth = 1070f;
                float scale = Mathf.Max(0.1f, root.rect.width / exactWidth);
                float height = root.rect.height / scale;
                panel.localScale = Vector3.one * scale;
                panel.GetComponent<RectTransform>().sizeDelta = new Vector2(exactWidth, height);
                foreach (string sectionName in new[] { "VanillaSidebar", "VanillaMain" })
                {
                    RectTransform section = panel.Find(sectionName) as RectTransform;
                    if (section) section.sizeDelta = new Vector2(section.sizeDelta.x, height);
                }
                RectTransform close = panel.Find("VanillaClose") as RectTransform;
                if (close) close.anchoredPosition = new Vector2(8f, -Mathf.Max(0f, height - 65f));
                RectTransform detailsViewport = panel.Find("VanillaDetailsViewport") as RectTransform;
                if (detailsViewport) detailsViewport.sizeDelta = new Vector2(825f, Mathf.Max(1f, height - 214f));
                return;
            }
            // Other layouts scale uniformly to fit a 940x900 design; a 1880x900 root gives min(2,
            // 1) = 1. The scale never drops below 0.1.
            float s = Mathf.Min(root.rect.width / 940f, root.rect.height / 900f);
            panel.localScale = Vector3.one * Mathf.Max(.1f, s);
        }

        void RenderFusionHelp()
        {
            string text = L10n.Choose(
                "Use found idols of the same material. The number required is shown for each material." +
                "\n\nBATTLE IDOLS ONLY\nThe result is a Blood of the Fallen battle idol: 100% battle." +
                "\n\nPROTECTION IDOLS ONLY\nThe result is a Blood of the Fallen protection idol: 100% protection." +
                "\n\nMIXED TYPES\nThe type with more idols has a higher chance. Each extra idol adds 10 percentage points to its chance, up to 90% (the other type keeps at least 10%)." +
                "\n\nExample: 2 battle + 1 protection = 60% battle / 40% protection." +
                "\n\nEQUAL COUNTS\nEqual numbers of battle and protection idols give a 50% / 50% chance." +
                "\n\nThese chances determine the resulting idol TYPE. The resulting Blood of the Fallen idol always has a 100% chance of successfully enhancing an item.",
                "Объединяются найденные идолы одного материала. Нужное количество указано для каждого материала." +
                "\n\nТОЛЬКО ИДОЛЫ СРАЖЕНИЯ\nРезультат — идол «Кровь Падшего» типа «Сражение» со 100% вероятностью." +
                "\n\nТОЛЬКО ИДОЛЫ ЗАЩИТЫ\nРезультат — идол «Кровь Падшего» типа «Защита» со 100% вероятностью." +
                "\n\nСМЕШАННЫЕ ТИПЫ\nЧем больше идолов одного типа, тем выше шанс получить этот тип. Каждый лишний идол даёт перевес в 10 процентных пунктов, максимум — 90% (у другого типа остаётся минимум 10%)." +
                "\n\nПример: 2 идола сражения + 1 идол защиты = 60% на сражение / 40% на защиту." +
                "\n\nРАВНОЕ КОЛИЧЕСТВО\nЕсли идолов сражения и защиты поровну, вероятность каждого типа — 50%." +
                "\n\nЭти проценты определяют ТИП полученного идола. Полученный идол «Кровь Падшего» всегда даёт 100% шанс успешного усиления предмета.");
            // The Blood of the Fallen fusion text is built from three-language strings plus one
            // line per material step.
            if (bloodFusion)
            {
                text = BattleElement.Local(
                    "Only Blood of the Fallen idols of the same material are consumed. Found idols do not count.\n\n",
                    "Расходуются только идолы «Кровь Падшего» одного материала. Найденные идолы не учитываются.\n\n",
                    "Витрачаються лише ідоли «Кров полеглого» одного матеріалу. Знайдені ідоли не враховуються.\n\n");
                // Lists materials 0..6, each as the required count and then the next material, so
                // ProtectionRules.Names needs at least 8 entries.
                for (int m = 0; m < 7; m++)
                    text += IdolFusion.Required(m, true) + " × " + L10n.Text(ProtectionRules.Names[m]) + " → 1 × " + L10n.Text(ProtectionRules.Names[m + 1]) + "\n";
                text += BattleElement.Local(
                    "\nThe result keeps the Blood of the Fallen mark. Bloodgold is the final material." +
                    "\n\nOne family gives that family with 100% probability. For mixed inputs, each extra idol adds 10 percentage points to its family's chance, limited to 90/10. Equal counts give 50/50." +
                    "\n\nExample: 8 battle + 7 protection Wood idols → 1 Bronze idol: 60% battle / 40% protection." +
                    "\n\nInputs are consumed in inventory order. Check the consumed counts and odds before confirming.",
                    "\nРезультат сохраняет метку «Кровь Падшего». Кровавое золото — последний материал." +
                    "\n\nОдин тип даёт 100% вероятности того же типа. В смеси каждый лишний идол добавляет своему типу 10 процентных пунктов, предел — 90/10. При равенстве — 50/50." +
                    "\n\nПример: 8 деревянных сражения + 7 защиты → 1 бронзовый: 60% сражение / 40% защита." +
                    "\n\nИдолы берутся по порядку в инвентаре. Перед подтверждением проверьте показанные количества и вероятности.",
                    "\nРезультат зберігає мітку «Кров полеглого». Криваве золото — останній матеріал." +
                    "\n\nОдин тип дає 100% імовірності того самого типу. У суміші кожен зайвий ідол додає своєму типу 10 відсоткових пунктів, межа — 90/10. За рівності — 50/50." +
                    "\n\nПриклад: 8 деревяних битви + 7 захисту → 1 бронзовий: 60% битва / 40% захист." +
                    "\n\nІдоли беруться за порядком в інвентарі. Перед підтвердженням перевірте показані кількості та ймовірності.");
            }
            // A 560x680 masked viewport at (345, 175). The content height is the text's wrapped
            // preferred height plus 20, at least 680, so scrolling only begins when the text is
            // longer than the viewport.
            GameObject viewport = Box(panel, new Rect(345f, 175f, 560f, 680f), ink);
            viewport.AddComponent<RectMask2D>();
            ScrollRect scroll = viewport.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 35f;
            scroll.viewport = viewport.GetComponent<RectTransform>();
            GameObject content = Box(viewport.transform, new Rect(0f, 0f, 548f, 1600f), Color.clear);
            TextMeshProUGUI heading = Text(content.transform, text, new Rect(5f, 5f, 538f, 1590f), 22f);
            heading.overflowMode = TextOverflowModes.Overflow; heading.textWrappingMode = TextWrappingModes.Normal;
            float height = Mathf.Max(680f, heading.GetPreferredValues(text, 538f, Mathf.Infinity).y + 20f);
            Position(content, new Rect(0f, 0f, 548f, height));
            Position(heading.gameObject, new Rect(5f, 5f, 538f, height - 10f));
            scroll.content = content.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Returns the craft button when action is true, else the upgrade tab, read by reflection;
        /// null while InventoryGui does not exist.
        /// </summary>
        Button NativeSource(bool action)
        {
            InventoryGui ui = InventoryGui.instance;
            if (!ui) return null;
            return AccessTools.Field(typeof(InventoryGui), action ? "m_craftButton" : "m_tabUpgrade").GetValue(ui) as Button;
        }

        /// <summary>
        /// Copies the native sprite, tint, ColorBlock, font, material and text colour onto the
        /// button; each part is skipped when either side lacks it.
        /// </summary>
        void NativeButton(Button button, bool action)
        {
            Button source = NativeSource(action);
            if (!source) return;
            Image sourceImage = source.targetGraphic as Image;
            Image targetImage = button.targetGraphic as Image;
            if (sourceImage && targetImage)
            {
                targetImage.sprite = sourceImage.sprite;
                targetImage.type = sourceImage.type;
                targetImage.color = sourceImage.color;
            }
            button.colors = source.colors;
            TMP_Text sourceText = source.GetComponentInChildren<TMP_Text>(true);
            TMP_Text targetText = button.GetComponentInChildren<TMP_Text>(true);
            if (sourceText && targetText)
            {
                targetText.font = sourceText.font;
                targetText.fontSharedMaterial = sourceText.fontSharedMaterial;
                targetText.color = sourceText.color;
            }
        }

        /// <summary>
        /// category 0 accepts everything. Otherwise the expression parses as (category == 2) ==
        /// armor, so 2 keeps armor and shields and any other nonzero value keeps the rest. A sword
        /// under category 1 gives false == false, which is true.
        /// </summary>
        bool VanillaCategory(ItemDrop.ItemData item, int category)
        {
            bool armor = ProtectionIdols.Armor(item) || item.m_shared.m_itemType.ToString() == "Shield";
            return category == 0 || category == 2 == armor;
        }

        void Search() => CreateSearch(new Rect(0f, 0f, 940f, 40f), "Search item… (Поиск предмета…)");

        /// <summary>
        /// Built inactive so the input field starts with viewport, text, placeholder and font
        /// already assigned. The field is seeded with the current query without firing its event.
        /// Each edit stores the trimmed text, at most 100 characters, and rebuilds the list.
        /// </summary>
        void CreateSearch(Rect rect, string hint)
        {
            GameObject go = Box(panel, rect, new Color(.055f, .045f, .035f, 1f));
            go.name = "VUU_ItemSearch";
            go.SetActive(false);
            if (currentInterface != ProtectionInterface.Vanilla)
                IdolSkin.Frame(go, new Color(.46f, .37f, .2f, 1f));
            GameObject text = new GameObject("Text Area", typeof(RectTransform), typeof(RectMask2D));
            text.transform.SetParent(go.transform, false);
            Position(text, new Rect(12f, 4f, rect.width - 24f, rect.height - 8f));
            TextMeshProUGUI input = Text(text.transform, "", new Rect(0f, 0f, rect.width - 24f, rect.height - 8f), 18f);
            TextMeshProUGUI placeholder = Text(text.transform, hint, new Rect(0f, 0f, rect.width - 24f, rect.height - 8f), 18f);
            placeholder.color = muted;
            TMP_InputField field = go.AddComponent<TMP_InputField>();
            field.targetGraphic = go.GetComponent<Image>();
            field.textViewport = text.GetComponent<RectTransform>();
            field.textComponent = input;
            field.placeholder = placeholder;
            field.fontAsset = input.font;
            field.pointSize = 18f;
            field.lineType = TMP_InputField.LineType.SingleLine;
            field.contentType = TMP_InputField.ContentType.Standard;
            field.readOnly = false;
            field.interactable = true;
            field.customCaretColor = true;
            field.caretColor = gold;
            field.caretWidth = 2;
            field.characterLimit = 100;
            field.SetTextWithoutNotify(query);
            field.onValueChanged.AddListener(value => { query = value.Trim(); RenderList(); });
            go.SetActive(true);
        }

        /// <summary>
        /// Destroy takes effect at the end of the frame, so children are deactivated first to keep
        /// them from drawing or joining layout in the meantime.
        /// </summary>
        void Clear(Transform root)
        {
            foreach (Transform item in root) { item.gameObject.SetActive(false); Destroy(item.gameObject); }
        }

        /// <summary>
        /// Restores the parent scroll's saved enabled state even when no picker exists, then
        /// forgets that scroll.
        /// </summary>
        void CloseDamagePicker()
        {
            if (damagePicker)
            {
                damagePicker.SetActive(false);
                Destroy(damagePicker);
                damagePicker = null;
            }
            if (pickerParentScroll) pickerParentScroll.enabled = pickerScrollWasEnabled;
            pickerParentScroll = null;
        }

        /// <summary>
        /// Toggle for the idol source: the label shows Blood of the Fallen or the found-idol
        /// percent for this tier. A click flips blood, drops the confirmation and re-renders the
        /// details. Risk text follows below, muted for blood and orange-red for found idols.
        /// </summary>
        void SourceChoice(float y)
        {
            Transform target = details;
            Button toggle = Button(target, blood
                ? "Blood of the Fallen — 100% (Кровь Падшего)"
                : L10n.Choose("Found idol", "Найденный идол") + " — " + IdolChance.Percent(tier) + "%", new Rect(0f, y, 610f, currentInterface == ProtectionInterface.Vanilla ? 58f : 42f), () => { blood = !blood; confirm = false; message = ""; RenderDetails(); });
            Text(details, IdolChance.Risk(blood, tier), new Rect(0f, y + (currentInterface == ProtectionInterface.Vanilla ? 62f : 48f), 610f, currentInterface == ProtectionInterface.Vanilla ? 84f : 40f), 16f).color = blood ? muted : new Color(1f, .4f, .25f, 1f);
            if (currentInterface == ProtectionInterface.Vanilla) NativeButton(toggle, false);
        }

        /// <summary>
        /// Piecewise-linear remap from the 610-wide details layout to 730 wide. Up to 280 is
        /// unchanged, 280..440 is stretched by 180/160, and beyond 440 by 270/170 starting at 460.
        /// So 360 maps to 370, and 610 maps to 460 + 170 × 270/170 = 730.
        /// </summary>
        static float VanillaDetailX(float x)
        {
            if (x <= 280f) return x;
            if (x <= 440f) return 280f + (x - 280f) * 180f / 160f;
            return 460f + (x - 440f) * 270f / 170f;
        }

        /// <summary>
        /// In native-panel mode each active row's left and right edges are remapped and button
        /// labels widen by the same amount. Then all rows are reflowed top to bottom so wrapped
        /// text cannot overlap.
        /// </summary>
        void FitVanillaDetails()
        {
            if (!details) return;
            bool vanilla = currentInterface == ProtectionInterface.Vanilla;
            List<RectTransform> rows = new List<RectTransform>();
            foreach (Transform child in details)
                if (child is RectTransform row && child.gameObject.activeSelf) rows.Add(row);
            if (vanilla)
            {
                foreach (RectTransform row in rows)
                {
                    float originalWidth = row.rect.width;
                    float xx = VanillaDetailX(row.anchoredPosition.x);
                    float rightX = VanillaDetailX(row.anchoredPosition.x + originalWidth);
                    float w = rightX - xx;
                    row.anchoredPosition = new Vector2(xx, row.anchoredPosition.y);
                    row.sizeDelta = new Vector2(w, row.sizeDelta.y);
                    Button button = row.GetComponent<Button>();
                    if (button)
                    {
                        TMP_Text text = button.GetComponentInChildren<TMP_Text>();
                        if (text)
                        {
                            RectTransform textRect = text.rectTransform;
                            textRect.sizeDelta = new Vector2(textRect.sizeDelta.x + w - originalWidth,
                                textRect.sizeDelta.y);
                        }
                    }
                }
            }
            details.GetComponent<RectTransform>().sizeDelta = new Vector2(vanilla ? 730f : 610f, details.GetComponent<RectTransform>().sizeDelta.y);
            // Rows are sorted top first. A row joins the current group when its top is within 12
            // units of the group's first row, which keeps side-by-side rows on one line.
            List<RectTransform> ordered = rows.OrderBy(r => -r.anchoredPosition.y).ToList();
            float previousBottom = 0f, y = 0f;
            for (int i = 0; i < ordered.Count;)
            {
                float originalTop = -ordered[i].anchoredPosition.y;
                List<RectTransform> group = new List<RectTransform>();
                while (i < ordered.Count && -ordered[i].anchoredPosition.y - originalTop <= 12f)
                    group.Add(ordered[i++]);
                // The original gap above a group is kept up to 16 units, and an overlap becomes
                // zero.
                float topWithGap = y + Mathf.Clamp(originalTop - previousBottom, 0f, 16f);
                float groupTop = originalTop, groupBottom = 0f;
                foreach (RectTransform child in group)
                {
                    float childOriginal = -child.anchoredPosition.y - originalTop;
                    groupTop = Mathf.Max(groupTop, originalTop + childOriginal + child.rect.height);
                    // Text rows are resized to their wrapped preferred height plus 4 before the
                    // group's bottom is measured.
                    TMP_Text text = child.GetComponent<TMP_Text>();
                    if (text)
                    {
                        text.overflowMode = TextOverflowModes.Overflow;
                        text.textWrappingMode = TextWrappingModes.Normal;
                        float width = child.rect.width;
                        float preferred = text.GetPreferredValues(text.text, width,
                            Mathf.Infinity).y + 4f;
                        child.sizeDelta = new Vector2(child.sizeDelta.x, preferred);
                    }
                    child.anchoredPosition = new Vector2(child.anchoredPosition.x,
                        -topWithGap - childOriginal);
                    groupBottom = Mathf.Max(groupBottom, childOriginal + child.rect.height);
                }
                previousBottom = Mathf.Max(previousBottom, groupTop);
                // The next group starts below the tallest resized member of this one.
                y = topWithGap + groupBottom;
            }
            RectTransform detailsRect = details.GetComponent<RectTransform>();
            detailsRect.sizeDelta = new Vector2(detailsRect.sizeDelta.x, y + 12f);

            RectTransform viewport = details.parent as RectTransform;
            ScrollRect scroll = details.parent.GetComponent<ScrollRect>();
            // Scroll range is the scaled content height minus the viewport height; 1012 of content
            // in a 600 viewport at scale 1 allows 412. A new selected item resets the scroll to
            // the top; otherwise the old position is kept, clamped to the new range.
            float maxScroll = viewport ? Mathf.Max(0f, (y + 12f) * details.localScale.y - viewport.rect.height) : 0f;
            if (scroll) scroll.StopMovement();
            float nextScroll = !ReferenceEquals(lastDetailsItem, selected)
                ? 0f : Mathf.Clamp(detailsRect.anchoredPosition.y, 0f, maxScroll);
            detailsRect.anchoredPosition = new Vector2(detailsRect.anchoredPosition.x, nextScroll);
            lastDetailsItem = selected;
        }
        /// <summary>
        /// The item the last details layout was made for, compared by reference.
        /// </summary>
        ItemDrop.ItemData lastDetailsItem;


        /// <summary>
        /// threatPage starts at 0 and threatBiome at "Meadows".
        /// </summary>
        int threatPage;
        string threatBiome = "Meadows";
        /// <summary>
        /// Paints the button plain red with no sprite. The tint's normal colour is white so the red
        /// shows unchanged, highlight and selected are 1.25, and pressed is 0.7. The label turns
        /// light cream.
        /// </summary>
        void RedThreat(Button button)
        {
            Image targetImage = button.targetGraphic as Image;
            if (targetImage)
            {
                targetImage.sprite = null;
                targetImage.type = Image.Type.Simple;
                targetImage.color = new Color(.66f, .08f, .09f, 1f);
            }
            button.transition = Selectable.Transition.ColorTint;
            ColorBlock colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1.25f, 1.25f, 1.25f, 1f);
            colors.pressedColor = new Color(.7f, .7f, .7f, 1f);
            colors.selectedColor = colors.highlightedColor;
            button.colors = colors;
            TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
            if (label) label.color = new Color(1f, .94f, .82f, 1f);
        }
    }
}
