// Stand-in for the game's assembly (assembly_valheim.dll): the inventory window with its crafting
// panel, the inventory grid, floating damage numbers, the crosshair hover label and tooltips, as
// plain UI objects. The game's editor-made prefabs are replaced by panels each Awake builds.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Gives the game's inventory window, inventory grid, damage numbers, crosshair label and tooltips
/// enough behaviour to run: Awake builds the panels in code, and Show fills them from
/// Player.m_localPlayer. The craft button starts a timer, and Update calls DoCrafting once that
/// timer runs out. Damage numbers and tooltips are copies of one template, and LateUpdate destroys
/// them later.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_player, m_crafting, m_info;
    public InventoryGrid m_playerGrid;
    public Button m_tabCraft, m_tabUpgrade, m_craftButton;
    public TMP_Text m_armor, m_weight, m_recipeDecription;
    public float m_craftTimer = -1, m_craftDuration = 2;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem, m_dragItem;
    public List<Recipe> m_availableRecipes = new List<Recipe>();
    bool visible;

    /// <summary>Builds the window the game's prefab holds: the player panel with its grid and the
    /// armour and weight boxes, and the crafting panel with its tabs, craft button and description.</summary>
    void Awake()
    {
        instance = this;
        var root = gameObject.AddComponent<Canvas>();
        root.renderMode = RenderMode.ScreenSpaceOverlay;
        m_player = Panel(transform, "Player", new Vector2(-400, 100), new Vector2(600, 340));
        m_playerGrid = Panel(m_player, "PlayerGrid", new Vector2(-40, 0), new Vector2(500, 300)).gameObject.AddComponent<InventoryGrid>();
        m_playerGrid.m_onSelected = OnSelectedItem;
        m_playerGrid.m_onRightClick = OnRightClickItem;
        m_armor = Label(Panel(m_player, "Armor", new Vector2(260, 100), new Vector2(70, 60)), "0");
        m_weight = Label(Panel(m_player, "Weight", new Vector2(260, -100), new Vector2(70, 60)), "0");
        m_crafting = Panel(transform, "Crafting", new Vector2(400, 0), new Vector2(700, 600));
        m_tabCraft = Tab(m_crafting, "TabCraft", new Vector2(-270, 270), "$inventory_craftbutton");
        m_tabUpgrade = Tab(m_crafting, "TabUpgrade", new Vector2(-100, 270), "$inventory_upgradebutton");
        m_craftButton = Tab(m_crafting, "CraftButton", new Vector2(200, -260), "$inventory_craftbutton");
        m_craftButton.onClick.AddListener(OnCraftPressed);
        m_recipeDecription = Label(Panel(m_crafting, "Description", new Vector2(150, 0), new Vector2(380, 400)), "");
        m_info = Panel(transform, "Info", new Vector2(400, 380), new Vector2(700, 120));
        m_player.gameObject.SetActive(false); m_crafting.gameObject.SetActive(false); m_info.gameObject.SetActive(false);
    }

    static RectTransform Panel(Transform parent, string name, Vector2 position, Vector2 size)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image));
        var rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.anchoredPosition = position; rect.sizeDelta = size;
        go.GetComponent<Image>().sprite = Sprite.Create(null, new Rect(0, 0, 32, 32), Vector2.zero, 100, 0, SpriteMeshType.FullRect, Vector4.zero);
        return rect;
    }

    static TMP_Text Label(Transform parent, string text)
    {
        var go = new GameObject("Text", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var label = go.AddComponent<TextMeshProUGUI>();
        label.font = TMP_Settings.defaultFontAsset; label.fontSharedMaterial = label.font.material; label.text = text; label.fontSize = 24;
        var rect = (RectTransform)go.transform; rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.sizeDelta = Vector2.zero;
        return label;
    }

    static Button Tab(Transform parent, string name, Vector2 position, string text)
    {
        RectTransform rect = Panel(parent, name, position, new Vector2(160, 46));
        var button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = rect.GetComponent<Image>();
        Label(rect, text);
        return button;
    }

    public static bool IsVisible() { return instance && instance.visible; }

    /// <summary>Opens the window (at the station the player uses, if any) and fills its panels.</summary>
    public void Show(Container container, int activeGroup = 1)
    {
        visible = true;
        m_player.gameObject.SetActive(true);
        Player player = Player.m_localPlayer;
        m_playerGrid.UpdateInventory(player ? player.GetInventory() : null);
        bool station = player && player.GetCurrentCraftingStation();
        m_crafting.gameObject.SetActive(true);
        m_info.gameObject.SetActive(true);
        m_tabUpgrade.gameObject.SetActive(station);
        UpdateCraftingPanel();
    }

    public void Hide()
    {
        visible = false;
        m_player.gameObject.SetActive(false); m_crafting.gameObject.SetActive(false); m_info.gameObject.SetActive(false);
    }

    public void UpdateCraftingPanel(bool focusView = false)
    {
        Player player = Player.m_localPlayer;
        if (player) player.GetAvailableRecipes(ref m_availableRecipes);
    }

    /// <summary>Starts crafting the chosen recipe; it completes once the craft time has passed.</summary>
    public void OnCraftPressed()
    {
        if (m_craftRecipe && Player.m_localPlayer) m_craftTimer = 0;
    }

    void Update()
    {
        if (m_craftTimer < 0) return;
        m_craftTimer += Time.deltaTime;
        if (m_craftTimer < m_craftDuration) return;
        m_craftTimer = -1;
        DoCrafting(Player.m_localPlayer);
    }

    /// <summary>
    /// Makes the chosen recipe: a new item, or the chosen item one quality higher (the old one goes,
    /// a fresh item of the next quality takes a free slot). The materials of that quality are used.
    /// </summary>
    public void DoCrafting(Player player)
    {
        if (!m_craftRecipe || !player) return;
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        ItemDrop.ItemData template = m_craftRecipe.m_item.m_itemData;
        if (quality > template.m_shared.m_maxQuality || !player.RequiredCraftingStation(m_craftRecipe, quality, true) || !player.HaveRequirements(m_craftRecipe, false, quality)) return;
        Inventory inventory = player.GetInventory();
        if (m_craftUpgradeItem != null)
        {
            if (!inventory.ContainsItem(m_craftUpgradeItem)) return;
            player.UnequipItem(m_craftUpgradeItem);
            inventory.RemoveItem(m_craftUpgradeItem);
        }
        player.ConsumeResources(m_craftRecipe.m_resources, quality);
        ItemDrop.ItemData made = template.Clone();
        made.m_dropPrefab = m_craftRecipe.m_item.gameObject;
        made.m_quality = quality; made.m_stack = m_craftRecipe.m_amount; made.m_equipped = false;
        made.m_durability = made.GetMaxDurability(quality);
        if (!inventory.AddItem(made)) ItemDrop.DropItem(made, made.m_stack, player.transform.position, Quaternion.identity);
        m_craftUpgradeItem = null;
    }

    /// <summary>A left click on a slot picks its item up to move it.</summary>
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        m_dragItem = item;
    }

    /// <summary>A right click uses (equips or unequips) the item.</summary>
    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        Player player = Player.m_localPlayer;
        if (item == null || !player) return;
        if (item.m_equipped) player.UnequipItem(item); else player.EquipItem(item);
    }
}

/// <summary>One slot of an inventory grid.</summary>
public class InventoryElement
{
    public Vector2i m_pos;
    public GameObject m_go;
    public Image m_icon;
}

public class InventoryGrid : MonoBehaviour
{
    public float m_elementSpace = 70;
    public List<InventoryElement> m_elements = new List<InventoryElement>();
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onSelected, m_onRightClick;
    Inventory inventory;

    public Inventory GetInventory() { return inventory; }

    /// <summary>Lays out one square element per slot, left to right and top down.</summary>
    public void UpdateInventory(Inventory inventory)
    {
        // This stub only builds blank slots and rebuilds them when the slot count changes; unlike
        // the game, it shows no item icons or stack counts.
        this.inventory = inventory;
        if (inventory == null || m_elements.Count == inventory.m_width * inventory.m_height) return;
        foreach (InventoryElement old in m_elements) Destroy(old.m_go);
        m_elements.Clear();
        for (int y = 0; y < inventory.m_height; y++)
            for (int x = 0; x < inventory.m_width; x++)
            {
                var go = new GameObject("Element " + x + "," + y, typeof(RectTransform), typeof(Image));
                var rect = (RectTransform)go.transform;
                rect.SetParent(transform, false);
                rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0, 1);
                rect.anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                rect.sizeDelta = new Vector2(m_elementSpace - 6, m_elementSpace - 6);
                m_elements.Add(new InventoryElement { m_pos = new Vector2i(x, y), m_go = go, m_icon = go.GetComponent<Image>() });
            }
    }

    public InventoryElement GetElement(int x, int y) { return m_elements.FirstOrDefault(e => e.m_pos.x == x && e.m_pos.y == y); }

    public void OnLeftClick(InventoryElement element)
    {
        m_onSelected?.Invoke(this, inventory?.GetItemAt(element.m_pos.x, element.m_pos.y), element.m_pos);
    }
}

public class DamageText : MonoBehaviour
{
    public enum TextType { Normal, Resistant, Weak, Immune, Heal, TooHard, Blocked, Bonus }

    public class WorldTextInstance
    {
        public Vector3 m_worldPos;
        public GameObject m_gui;
        public TMP_Text m_textField;
        public float m_timer, m_duration = 1.5f;
    }

    public static DamageText instance;
    public GameObject m_worldTextBase;
    public List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();

    void Awake()
    {
        instance = this;
        gameObject.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        m_worldTextBase = new GameObject("WorldText", typeof(RectTransform));
        m_worldTextBase.SetActive(false);
        var text = m_worldTextBase.AddComponent<TextMeshProUGUI>();
        text.font = TMP_Settings.defaultFontAsset; text.fontSharedMaterial = text.font.material; text.fontSize = 24;
    }

    /// <summary>A damage number, e.g. "12.5"; a weak hit shows in its own colour.</summary>
    public void ShowText(TextType type, Vector3 pos, float dmg, bool player = false)
    {
        string text = dmg.ToString("0.#", CultureInfo.InvariantCulture);
        if (type == TextType.Weak) text = "<color=#FFB75C>" + text + "</color>";
        ShowText(type, pos, text, player);
    }

    public void ShowText(TextType type, Vector3 pos, string text, bool player = false)
    {
        AddInworldText(type, pos, Vector3.Distance(pos, Utils.GetMainCamera() ? Utils.GetMainCamera().transform.position : Vector3.zero), text, player);
    }

    public void AddInworldText(TextType type, Vector3 pos, float distance, string text, bool mySelf)
    {
        GameObject gui = Instantiate(m_worldTextBase, transform);
        gui.SetActive(true);
        TMP_Text field = gui.GetComponent<TMP_Text>();
        field.text = text;
        m_worldTexts.Add(new WorldTextInstance { m_worldPos = pos, m_gui = gui, m_textField = field });
    }

    /// <summary>Each number rises, then goes once its time is up.</summary>
    void LateUpdate()
    {
        // Here each number only waits out its time, while the game also moves it up the screen and
        // fades it.
        for (int i = m_worldTexts.Count - 1; i >= 0; i--)
        {
            WorldTextInstance text = m_worldTexts[i];
            text.m_timer += Time.deltaTime;
            if (text.m_timer < text.m_duration) continue;
            Destroy(text.m_gui);
            m_worldTexts.RemoveAt(i);
        }
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public TextMeshProUGUI m_hoverName;

    void Awake()
    {
        instance = this;
        var go = new GameObject("HoverName", typeof(RectTransform));
        go.transform.SetParent(transform, false);
        m_hoverName = go.AddComponent<TextMeshProUGUI>();
    }

    void Update() { if (Player.m_localPlayer) UpdateCrosshair(Player.m_localPlayer, 0); }

    /// <summary>Shows the name of what the player looks at.</summary>
    public void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        GameObject hover = player.GetHoverObject();
        HoverText text = hover ? hover.GetComponentInParent<HoverText>() : null;
        m_hoverName.text = text ? text.GetHoverText() : hover ? Localization.instance.Localize(hover.name) : "";
        m_hoverName.gameObject.SetActive(hover);
    }
}

public class HoverText : MonoBehaviour
{
    public string m_text = "";
    public string GetHoverText() { return Localization.instance.Localize(m_text); }
}

public class UITooltip : MonoBehaviour
{
    public static UITooltip m_current;
    public static GameObject m_tooltip;
    public GameObject m_tooltipPrefab;
    public string m_text = "";

    /// <summary>The pointer is over the element: its tooltip appears (a copy of the prefab).</summary>
    public void OnHoverStart()
    {
        if (m_tooltip) Destroy(m_tooltip);
        m_current = this;
        m_tooltip = Instantiate(m_tooltipPrefab, transform.root);
        TMP_Text text = m_tooltip.GetComponentInChildren<TMP_Text>(true);
        if (text) text.text = Localization.instance.Localize(m_text);
    }

    /// <summary>The tooltip goes with its element.</summary>
    void LateUpdate()
    {
        if (m_current == this && !gameObject.activeInHierarchy) { Destroy(m_tooltip); m_current = null; }
    }
}
