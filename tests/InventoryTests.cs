/*
 * Drives the inventory screen through simulated mouse and keyboard input to check the delete mode
 * on the player grid and single-use door keys. The constructor opens the inventory and the Dispose
 * method closes it, each around a cleared player. PointAt and Mouse are used together: one moves
 * the cursor onto a grid cell, the other sets a button and advances frames so the GUI reads the
 * press or release.
 */
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Jobs H1–H2: inventory delete mode and single-use keys.</summary>
    public class InventoryTests : System.IDisposable
    {
        public InventoryTests() { Game.Boot(); Game.ClearPlayer(); InventoryGui.instance.Show(null); Game.Frames(); }
        public void Dispose() { InventoryGui.instance.Hide(); Game.Frames(); Game.ClearPlayer(); }

        /// <summary>
        /// FindObjectsOfTypeAll also finds inactive objects, and Single throws unless exactly one
        /// button has this name.
        /// </summary>
        static UnityEngine.UI.Button DeleteButton { get { return Resources.FindObjectsOfTypeAll<UnityEngine.UI.Button>().Single(b => b.name == "VUU_Delete"); } }

        static void PointAt(int x, int y)
        {
            // GetWorldCorners fills the corners in order bottom-left, top-left, top-right,
            // bottom-right, so the midpoint of corners 0 and 2 is the cell's centre.
            var corners = new Vector3[4];
            ((RectTransform)InventoryGui.instance.m_playerGrid.GetElement(x, y).m_go.transform).GetWorldCorners(corners);
            Input.mousePosition = (corners[0] + corners[2]) / 2;
        }

        static void Mouse(int button, bool held) { Input.SetMouseButton(button, held); Game.Frames(); }

        [Fact]
        public void DeleteModeDeletesClickedAndSweptStacks()
        {
            ItemDrop.ItemData wood = Game.Give("Wood", 1, 10), iron = Game.Give("Iron", 1, 5), resin = Game.Give("Resin", 1, 3);
            Assert.StartsWith("Left click: permanently delete the whole stack.", DeleteButton.GetComponent<UITooltip>().m_text);
            DeleteButton.onClick.Invoke();
            // While delete mode is on, an ordinary grid click must not pick the stack up, so no
            // drag item is left.
            InventoryGui.instance.m_playerGrid.OnLeftClick(InventoryGui.instance.m_playerGrid.GetElement(0, 0));
            Assert.Null(InventoryGui.instance.m_dragItem);
            PointAt(0, 0); Mouse(0, true); Mouse(0, false);
            Assert.False(Game.Player.GetInventory().ContainsItem(wood));
            Input.SetKey(KeyCode.LeftControl, true);
            PointAt(1, 0); Mouse(0, true);
            // With Ctrl held the press on cell (1,0) is swept across to (2,0), but the iron is
            // still present until the button is released.
            PointAt(2, 0); Game.Frames();
            Assert.True(Game.Player.GetInventory().ContainsItem(iron));
            Mouse(0, false);
            Input.SetKey(KeyCode.LeftControl, false);
            Assert.Empty(Game.Player.GetInventory().GetAllItems());
            // A right click leaves delete mode, so the later click on the new wood keeps it and
            // the button label returns to "Delete".
            Mouse(1, true); Mouse(1, false);
            ItemDrop.ItemData keep = Game.Give("Wood", 1, 10);
            PointAt(0, 0); Mouse(0, true); Mouse(0, false);
            Assert.True(Game.Player.GetInventory().ContainsItem(keep));
            Assert.Equal("Delete", DeleteButton.GetComponentInChildren<TMPro.TMP_Text>().text);
        }

        [Fact]
        public void KeyedDoorTakesOneKey()
        {
            Door door = new GameObject("Door").AddComponent<Door>();
            door.m_keyItem = World.Item("CryptKey").GetComponent<ItemDrop>();
            Game.Give("CryptKey", 1, 3);
            Assert.True(door.Interact(Game.Player, false, false));
            Assert.Equal(2, Game.Player.GetInventory().CountItems("$item_cryptkey"));
            // The key count drops from 3 to 2 even though the door's own m_consumeKey flag stays
            // false.
            Assert.False(door.m_consumeKey);
            // The first Interact opened the door, so it is closed again before the second attempt,
            // which runs with "Single-use keys" off and must leave the count at 2.
            door.m_open = false;
            using (Game.Set("General", "Single-use keys", false)) Assert.True(door.Interact(Game.Player, false, false));
            Assert.Equal(2, Game.Player.GetInventory().CountItems("$item_cryptkey"));
        }
    }
}
