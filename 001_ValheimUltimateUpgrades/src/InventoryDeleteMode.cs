/*
 * Adds a button to the inventory's player panel that toggles a mode for deleting item stacks.
 * While the mode is on, Harmony prefixes block the grid's left click and item selection. A right
 * click cancels the mode, and so does hiding the inventory. Update runs from an
 * InventoryGui.Update postfix. When an optional add-on's trash-mode type is present, its press is
 * redirected to this toggle and its other entry points are skipped, so only one deletion mode can
 * be on. Build creates the button once, and LayoutButton fits and styles it between the armour and
 * weight panels.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimUltimateUpgrades
{
    internal static partial class InventoryDeleteMode
    {
        /// <summary>
        /// active gates every patch below. compat is set after the first compatibility attempt,
        /// whether it worked or not, so the attempt is never repeated.
        /// </summary>
        private static bool active, batch, compat;
        /// <summary>
        /// Set to Time.frameCount whenever the mode is switched on.
        /// </summary>
        private static int activatedFrame;
        private static Button button;
        private static TMP_Text caption;
        /// <summary>
        /// The add-on's trash-mode type, or null when it is absent or patching it failed.
        /// </summary>
        private static Type trashMode;
        private static readonly Dictionary<InventoryElement, Image> marks = new Dictionary<InventoryElement, Image>();
        private static readonly FieldInfo PlayerPanel = AccessTools.Field(typeof(InventoryGui), "m_player");
        private static readonly FieldInfo Elements = AccessTools.Field(typeof(InventoryGrid), "m_elements");
        private static void Toggle() { if (active) Cancel(); else { active = true; activatedFrame = Time.frameCount; } }
        /// <summary>
        /// Returning false from a Harmony prefix skips the original method, so the add-on's own
        /// press only toggles this mode.
        /// </summary>
        private static bool Press() { Toggle(); return false; }
        private static bool Suppress() { return false; }
        private static void Compatibility()
        {
            if (compat) return;
            trashMode = OptionalTypes.Find("PathOfValheiman", "PassiveTree.UI.TrashMode");
            if (trashMode == null) return;
            Harmony harmony = new Harmony("local.valheim.ultimateupgrades.delete");
            try
            {
                // Prevent Delete Mode and our overlay from being active together.
                AccessTools.Method(trashMode, "Exit").Invoke(null, null);
                harmony.Patch(AccessTools.Method(trashMode, "Press"),
                    prefix: new HarmonyMethod(typeof(InventoryDeleteMode), nameof(Press)));
                foreach (string name in new[] { "Enter", "Accept", "Ask" })
                    harmony.Patch(AccessTools.Method(trashMode, name),
                        prefix: new HarmonyMethod(typeof(InventoryDeleteMode), nameof(Suppress)));
                compat = true;
            }
            catch (Exception exception)
            {
                // Any failure removes the patches this Harmony id already applied, so the add-on
                // is never left partly redirected; compat stays true so the attempt is not
                // repeated.
                harmony.UnpatchAll(harmony.Id);
                compat = true;
                trashMode = null;
                Debug.LogWarning("[VUU] Delete compatibility unavailable: " + exception.Message);
            }
        }
        private static void Build(InventoryGui gui)
        {
            // The button doubles as the built flag, so later calls do nothing.
            if (button) return;
            RectTransform parent = PlayerPanel.GetValue(gui) as RectTransform;
            if (!parent) return;
            GameObject go = new GameObject("VUU_Delete", typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)go.transform;
            // Starting placement puts the button's top-left corner 8 units right of and 40 below
            // the panel's top-right corner; LayoutButton sets its own position.
            rect.anchorMin = rect.anchorMax = new Vector2(1, 1);
            rect.pivot = new Vector2(0, 1);
            rect.anchoredPosition = new Vector2(8, -40);
            rect.sizeDelta = new Vector2(110, 48);
            button = go.GetComponent<Button>();
            button.targetGraphic = go.GetComponent<Image>();
            button.onClick.AddListener(Toggle);
            UITooltip tip = go.AddComponent<UITooltip>();
            tip.m_text = BattleElement.Local(
                "Left click: permanently delete the whole stack. Hold Left Ctrl + left mouse and sweep across items; release left mouse to delete marked stacks. Right click: cancel.",
                "ЛКМ по предмету: удалить всю стопку навсегда. Удерживайте левый Ctrl + ЛКМ и проведите по предметам; отпустите ЛКМ для удаления выделенных стопок. ПКМ: отмена.",
                "ЛКМ по предмету: видалити весь стос назавжди. Утримуйте лівий Ctrl + ЛКМ і проведіть по предметах; відпустіть ЛКМ для видалення позначених стосів. ПКМ: скасувати.");
            GameObject labelObject = new GameObject("Label", typeof(RectTransform));
            // Keep the label inactive until its text properties are set.
            labelObject.SetActive(false);
            labelObject.transform.SetParent(go.transform, false);
            caption = labelObject.AddComponent<TextMeshProUGUI>();
            // Takes the font of the first text under the panel, inactive texts included, when one
            // exists.
            TMP_Text source = parent.GetComponentInChildren<TMP_Text>(true);
            if (source) caption.font = source.font;
            caption.alignment = TextAlignmentOptions.Center;
            caption.enableAutoSizing = true;
            caption.fontSizeMin = 12;
            caption.fontSizeMax = 22;
            // The caption ignores raycasts so that clicks reach the button beneath it.
            caption.raycastTarget = false;
            caption.textWrappingMode = TextWrappingModes.NoWrap;
            caption.overflowMode = TextOverflowModes.Ellipsis;
            RectTransform labelRect = (RectTransform)labelObject.transform;
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = new Vector2(4, 4);
            labelRect.offsetMax = new Vector2(-4, -4);
            labelObject.SetActive(true);
        }
        private static void Delete(Player player, ItemDrop.ItemData item)
        {
            Inventory inventory = player.GetInventory();
            // Does nothing for a null item or one no longer in this player's inventory.
            if (item == null || !inventory.ContainsItem(item)) return;
            // An equipped item is unequipped before removal, and RemoveItem is then given the
            // ItemData itself rather than a count.
            if (player.IsItemEquiped(item) || item.m_equipped) player.UnequipItem(item, false);
            // Never delete a worn item.
            if (player.IsItemEquiped(item) || item.m_equipped) return;
            inventory.RemoveItem(item);
        }
        /// <summary>
        /// Returns the rect's box in the parent's local space, built from its bottom-left and
        /// top-right world corners, so panels under different parents can be compared.
        /// </summary>
        private static Rect Bounds(RectTransform rect, RectTransform parent)
        {
            Vector3[] corners = new Vector3[4]; rect.GetWorldCorners(corners);
            Vector3 a = parent.InverseTransformPoint(corners[0]), b = parent.InverseTransformPoint(corners[2]);
            return Rect.MinMaxRect(a.x, a.y, b.x, b.y);
        }
        /// <summary>
        /// Places the button in whichever gap fits. It first tries a vertical gap of at least 24
        /// between the armour and weight panels, then a horizontal gap of at least 60, and
        /// otherwise puts it 55 units right of the panel's right edge.
        /// </summary>
        private static void LayoutButton(InventoryGui gui)
        {
            TMP_Text armor = AccessTools.Field(typeof(InventoryGui), "m_armor").GetValue(gui) as TMP_Text;
            TMP_Text weight = AccessTools.Field(typeof(InventoryGui), "m_weight").GetValue(gui) as TMP_Text;
            RectTransform rightPanel = PlayerPanel.GetValue(gui) as RectTransform;
            if (!armor || !weight || !rightPanel) return;
            RectTransform armorPanel = armor.transform.parent as RectTransform;
            RectTransform weightPanel = weight.transform.parent as RectTransform;
            if (!armorPanel || !weightPanel) return;
            Rect a = Bounds(armorPanel, rightPanel), w = Bounds(weightPanel, rightPanel);
            RectTransform rect = (RectTransform)button.transform;
            if (rect.parent != rightPanel) rect.SetParent(rightPanel, false);
            // Anchoring at the panel's pivot makes anchoredPosition match the local coordinates
            // that Bounds returns.
            rect.anchorMin = rect.anchorMax = rightPanel.pivot;
            rect.pivot = new Vector2(.5f, .5f);
            // This is the gap between vertically stacked panels. Example: armour spanning y
            // 110..150 and weight spanning 40..80 give 110 - 80 = 30, so the button is centred at
            // y 95 with a height of min(48, 22) = 22.
            float vertical = Mathf.Max(a.yMin, w.yMin) - Mathf.Min(a.yMax, w.yMax);
            if (vertical >= 24f)
            {
            rect.anchoredPosition = new Vector2((a.center.x + w.center.x) * .5f,
                    (Mathf.Max(a.yMin, w.yMin) + Mathf.Min(a.yMax, w.yMax)) * .5f);
                rect.sizeDelta = new Vector2(Mathf.Max(72f, Mathf.Min(a.width, w.width)), Mathf.Min(48f, vertical - 8f));
            }
            else
            {
                // left is the smaller right edge and right is the larger left edge, so their
                // difference is the horizontal gap between side-by-side panels.
                float left = Mathf.Min(a.xMax, w.xMax), right = Mathf.Max(a.xMin, w.xMin);
                if (right - left >= 60f)
                {
                    rect.anchoredPosition = new Vector2((left + right) * .5f,
                        (a.center.y + w.center.y) * .5f);
                    rect.sizeDelta = new Vector2(Mathf.Min(110f, right - left - 8f), 36f);
                }
                else
                {
                    rect.anchoredPosition = new Vector2(rightPanel.rect.xMax + 55f, (a.center.y + w.center.y) * .5f);
                    rect.sizeDelta = new Vector2(100f, 36f);
                }
            }
            // Borrow the style of the armor panel's largest background image.
            Image styleSource = null;
            float styleArea = 0f;
            // Candidates are images with a sprite that are either the armour panel itself or have
            // a lower-cased name containing "bkg" or "background".
            foreach (Image image in armorPanel.GetComponentsInChildren<Image>(true))
            {
                string name = image.name.ToLowerInvariant();
                if (!image.sprite || (image.transform != armorPanel &&
                    !name.Contains("bkg") && !name.Contains("background"))) continue;
                float area = image.rectTransform.rect.width * image.rectTransform.rect.height;
                if (area > styleArea) { styleSource = image; styleArea = area; }
            }
            Image face = button.GetComponent<Image>();
            if (styleSource)
            {
                face.sprite = styleSource.sprite; face.type = styleSource.type;
                // The red tint marks the active state.
                face.material = styleSource.material; face.color = active ? new Color(1f, .35f, .35f, 1f) : styleSource.color;
            }
            else face.color = active ? new Color(.65f, .1f,.1f,1f) : new Color(.25f,.2f,.15f,.95f);
            caption.font = armor.font;
            caption.fontSharedMaterial = armor.fontSharedMaterial;
            caption.color = active ? new Color(1f,.75f,.65f,1f) : armor.color;
            caption.fontSizeMin = 10;
            // The caption's size follows the armour text, capped at 22.
            caption.fontSizeMax = Mathf.Min(22, armor.fontSize);
            caption.textWrappingMode = TextWrappingModes.NoWrap;
        }
        /// <summary>
        /// Runs after every InventoryGui.Update. While the inventory shows, the button is built,
        /// laid out and captioned. In the mode, a left click deletes the stack under the pointer,
        /// a sweep with Left Ctrl and the left button held marks stacks that are deleted when the
        /// button is released, and a right click leaves the mode. The frame that switched the mode
        /// on is skipped, so the click on the button deletes nothing.
        /// </summary>
        private static void Update(InventoryGui gui)
        {
            Compatibility();
            if (!InventoryGui.IsVisible()) { if (active) Cancel(); return; }
            Build(gui);
            if (!button) return;
            LayoutButton(gui);
            caption.text = active ? BattleElement.Local("Cancel", "Отмена", "Скасувати") : BattleElement.Local("Delete", "Удалить", "Видалити");
            Player player = Player.m_localPlayer;
            if (!active || !player || Time.frameCount == activatedFrame) return;
            if (Input.GetMouseButtonDown(1)) { Cancel(); return; }
            RectTransform panel = PlayerPanel.GetValue(gui) as RectTransform;
            InventoryGrid grid = panel ? panel.GetComponentInChildren<InventoryGrid>() : null;
            InventoryElement hovered = null;
            if (grid) foreach (InventoryElement element in (List<InventoryElement>)Elements.GetValue(grid))
                if (element.m_go && RectTransformUtility.RectangleContainsScreenPoint((RectTransform)element.m_go.transform, Input.mousePosition, null)) hovered = element;
            ItemDrop.ItemData item = hovered == null ? null : grid.GetInventory().GetItemAt(hovered.m_pos.x, hovered.m_pos.y);
            if (Input.GetKey(KeyCode.LeftControl) && Input.GetMouseButton(0))
            {
                batch = true;
                if (item == null || marks.ContainsKey(hovered)) return;
                GameObject mark = new GameObject("VUU_DeleteMark", typeof(RectTransform), typeof(Image));
                mark.transform.SetParent(hovered.m_go.transform, false);
                RectTransform rect = (RectTransform)mark.transform;
                rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero;
                Image image = mark.GetComponent<Image>(); image.color = new Color(1f, .15f, .15f, .45f); image.raycastTarget = false;
                marks.Add(hovered, image);
            }
            else if (batch && !Input.GetMouseButton(0))
            {
                foreach (InventoryElement marked in marks.Keys) Delete(player, grid.GetInventory().GetItemAt(marked.m_pos.x, marked.m_pos.y));
                // Cancel drops the marks; the mode itself stays on for the next deletion.
                Cancel(); active = true;
            }
            else if (!batch && Input.GetMouseButtonDown(0)) Delete(player, item);
        }
        /// <summary>
        /// Leaves the mode and drops every mark; nothing is deleted.
        /// </summary>
        private static void Cancel()
        {
            active = batch = false;
            foreach (Image mark in marks.Values) if (mark) UnityEngine.Object.Destroy(mark.gameObject);
            marks.Clear();
        }
        [HarmonyPatch(typeof(InventoryGui), "Update")]
        private static class Tick { [HarmonyPostfix] private static void Postfix(InventoryGui __instance) => InventoryDeleteMode.Update(__instance); }
        /// <summary>
        /// Priority.First makes this prefix run early, and returning false while the mode is active
        /// skips the grid's left click.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGrid), "OnLeftClick")]
        private static class Click { [HarmonyPriority(Priority.First)] [HarmonyPrefix] private static bool Prefix() => !InventoryDeleteMode.active; }
        [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
        private static class Select { [HarmonyPriority(Priority.First)] [HarmonyPrefix] private static bool Prefix() => !InventoryDeleteMode.active; }
        /// <summary>
        /// Closing the inventory always ends the mode.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "Hide")]
        private static class Close { [HarmonyPrefix] private static void Prefix() => InventoryDeleteMode.Cancel(); }
        /// <summary>
        /// While the mode is active, a right click only cancels it and is consumed; otherwise the
        /// game handles the click normally.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
        private static class Right { [HarmonyPrefix] [HarmonyPriority(Priority.First)] private static bool Prefix() { if (!InventoryDeleteMode.active) return true; InventoryDeleteMode.Cancel(); return false; } }
    }
}
