/*
 * Shows a window of another player's hotbar, backpack and character inventories around a rendered
 * model of that player, and sends clicks on its slots to the server as SearchClick packets rather
 * than moving items locally. The constructor resolves the three inventories in the order of
 * SearchProtocol.Inventories, so the Hotbar, Backpack and Character constants index the
 * inventories array. compose builds the layout and refills grids, which OnMouseDown scans to turn
 * a click into an inventory index and slot number. compose runs on open and again whenever the
 * backpack's row count changes. OnGuiOpened subscribes to backpack changes and key presses, and
 * OnGuiClosed removes both handlers and sends SearchClose.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Aegis.Combat;

public sealed partial class GuiDialogSearch : GuiDialogGeneric
{
    /// <summary>
    /// Backpack rows shown at once in the scroll area; any rows beyond this are reached through the
    /// scrollbar.
    /// </summary>
    const int visibleRows = 4;
    /// <summary>
    /// Fixed yaw passed to RenderEntityToGui for the player model each frame.
    /// </summary>
    const float modelYaw = -1.2707963f;
    readonly IPlayer target;
    readonly IClientNetworkChannel channel;
    readonly IInventory[] inventories;
    /// <summary>
    /// Pairs each composed slot grid with the SearchProtocol index of the inventory it shows;
    /// compose clears and refills it, and OnMouseDown scans it in insertion order.
    /// </summary>
    readonly List<(int inventory, GuiElementItemSlotGridBase grid)> grids = new();
    /// <summary>
    /// Scratch matrix reset and reused every frame to tilt the light direction.
    /// </summary>
    readonly Matrixf mat = new();
    /// <summary>
    /// Light direction sent to the shader; OnRenderGUI restores it after drawing the tilted model.
    /// </summary>
    readonly Vec4f lightPos = new(0.7071068f, -0.7071068f, 0, 0);
    /// <summary>
    /// Assigned by compose, which OnGuiOpened runs before any frame reads it in OnRenderGUI.
    /// </summary>
    ElementBounds modelBounds = null!;
    /// <summary>
    /// Backpack content row count at the last compose; onBackpackModified compares against it.
    /// </summary>
    int rows;

    public GuiDialogSearch(ICoreClientAPI capi, IPlayer target, IClientNetworkChannel channel) : base(Vintagestory.API.Config.Lang.Get("aegiscombat:search-title", target.PlayerName), capi)
    {
        this.target = target;
        this.channel = channel;
        // Each inventory is fetched by the name at the same position in
        // SearchProtocol.Inventories, so inventories[SearchProtocol.Backpack] is the backpack.
        inventories = Array.ConvertAll(SearchProtocol.Inventories, name => (IInventory)target.InventoryManager.GetOwnInventory(name));
    }

    /// <summary>
    /// Opened by the server's consent only, never by a key.
    /// </summary>
    public override string? ToggleKeyCombinationCode => null;

    public override void OnGuiOpened()
    {
        // Composing first sets rows and grids before the backpack handler, which reads rows, is
        // attached.
        compose();
        inventories[SearchProtocol.Backpack].SlotModified += onBackpackModified;
        capi.Event.KeyDown += onKeyDown;
    }

    public override void OnGuiClosed()
    {
        inventories[SearchProtocol.Backpack].SlotModified -= onBackpackModified;
        capi.Event.KeyDown -= onKeyDown;
        foreach (var (_, grid) in grids) grid.OnGuiClosed(capi);
        // Sent on every close, including a close caused by the server's own SearchClose.
        channel.SendPacket(new SearchClose());
    }

    public override void OnMouseDown(MouseEvent args)
    {
        foreach (var (inventory, grid) in grids)
        {
            // Skips a whole grid when the click falls outside its parent bounds, before testing
            // single slots.
            if (!grid.Bounds.ParentBounds.PointInside(args.X, args.Y)) continue;
            // The index stops at the shorter of SlotBounds and renderedSlots, so GetKeyAtIndex is
            // never asked past the rendered slots.
            for (var i = 0; i < grid.SlotBounds.Length && i < grid.renderedSlots.Count; i++)
            {
                if (!grid.SlotBounds[i].PointInside(args.X, args.Y)) continue;
                var keys = capi.Input.KeyboardKeyState;
                // Modifiers come from the raw key state, with either the left or the right variant
                // of Shift, Ctrl or Alt counting.
                var modifiers = (keys[(int)GlKeys.ShiftLeft] || keys[(int)GlKeys.ShiftRight] ? EnumModifierKey.SHIFT : EnumModifierKey.None)
                    | (keys[(int)GlKeys.ControlLeft] || keys[(int)GlKeys.ControlRight] ? EnumModifierKey.CTRL : EnumModifierKey.None)
                    | (keys[(int)GlKeys.AltLeft] || keys[(int)GlKeys.AltRight] ? EnumModifierKey.ALT : EnumModifierKey.None);
                // GetKeyAtIndex turns the visual cell into the real slot number; the fourth cell
                // of the left equipment column, for example, sends character slot 11.
                channel.SendPacket(new SearchClick { Inventory = inventory, Slot = grid.renderedSlots.GetKeyAtIndex(i), Button = args.Button, Modifiers = (int)modifiers });
                // The click is marked handled and the method returns, so the base dialog never
                // handles a click that landed on a slot.
                args.Handled = true;
                return;
            }
        }
        base.OnMouseDown(args);
    }

    public override void OnRenderGUI(float deltaTime)
    {
        base.OnRenderGUI(deltaTime);
        // Nothing is drawn for the model while the target has no loaded entity.
        if (target.Entity == null) return;
        capi.Render.GlPushMatrix();
        if (focused) capi.Render.GlTranslate(0, 0, 150);
        var pad = GuiElement.scaled(GuiElementItemSlotGridBase.unscaledSlotPadding);
        // The model is tilted 14 degrees about X, and the light vector is rotated by the same
        // matrix so the lighting follows the tilt.
        capi.Render.GlRotate(-14, 1, 0, 0);
        mat.Identity();
        mat.RotateXDeg(-14);
        var rotated = mat.TransformVector(lightPos);
        capi.Render.CurrentActiveShader.Uniform("lightPosition", rotated.X, rotated.Y, rotated.Z);
        // The model is drawn from modelBounds' render origin plus slot padding, shifted by scaled
        // offsets, at size 250.
        capi.Render.RenderEntityToGui(deltaTime, target.Entity, modelBounds.renderX + pad - GuiElement.scaled(41), modelBounds.renderY + pad - GuiElement.scaled(30), GuiElement.scaled(250), modelYaw, (float)GuiElement.scaled(135), -1);
        capi.Render.GlPopMatrix();
        // Restored after the pop so later GUI rendering uses the unrotated light.
        capi.Render.CurrentActiveShader.Uniform("lightPosition", lightPos.X, lightPos.Y, lightPos.Z);
    }

    void compose()
    {
        var slot = GuiElementItemSlotGridBase.unscaledSlotPadding;
        // Computed first because backpackContents' height below depends on it.
        rows = contentRows();
        // Hands, head and torso cells stack in one column, 102 units apart.
        var hands = ElementStdBounds.SlotGrid(EnumDialogArea.None, 0, 20 + slot, 1, 1).FixedGrow(0, slot);
        var head = ElementStdBounds.SlotGrid(EnumDialogArea.None, 0, 20 + slot + 102, 1, 1).FixedGrow(0, slot);
        var torso = ElementStdBounds.SlotGrid(EnumDialogArea.None, 0, 20 + slot + 204, 1, 1).FixedGrow(0, slot);
        var leftEquipment = ElementStdBounds.SlotGrid(EnumDialogArea.None, 0, 20 + slot, 1, 6).FixedGrow(0, slot).FixedRightOf(hands, 10);
        // The model area sits between the two equipment columns, and its height is taken from
        // leftEquipment before the column heights are reduced below.
        modelBounds = ElementBounds.Fixed(0, 22 + slot, 190, leftEquipment.fixedHeight - 2 * slot - 4).FixedRightOf(leftEquipment, 10);
        var rightEquipment = ElementStdBounds.SlotGrid(EnumDialogArea.None, 0, 20 + slot, 1, 6).FixedGrow(0, slot).FixedRightOf(modelBounds, 10);
        leftEquipment.fixedHeight -= 6;
        rightEquipment.fixedHeight -= 6;
        var bags = ElementStdBounds.SlotGrid(EnumDialogArea.None, 0, 20 + slot, 4, 1).FixedRightOf(rightEquipment, 20);
        // The view holds visibleRows rows, while backpackContents holds every content row; the
        // clip shows the view's part of the contents.
        var backpackView = ElementStdBounds.SlotGrid(EnumDialogArea.None, slot, slot, 6, visibleRows).FixedGrow(2 * slot, 2 * slot);
        var backpackContents = ElementStdBounds.SlotGrid(EnumDialogArea.None, 0, 0, 6, rows);
        var scrollClip = backpackView.ForkBoundingParent(3, 3, 3, 3).FixedUnder(bags, 10).FixedRightOf(rightEquipment, 20);
        var clip = backpackView.CopyOffsetedSibling();
        clip.fixedHeight -= 3;
        var scrollbar = ElementStdBounds.VerticalScrollbar(scrollClip);
        scrollbar.fixedOffsetX -= 2;
        scrollbar.fixedWidth = 15;
        var hotbar = ElementStdBounds.SlotGrid(EnumDialogArea.None, 0, 0, 10, 1).FixedUnder(leftEquipment, 15);
        var cursor = ElementStdBounds.SlotGrid(EnumDialogArea.None, 0, 0, 1, 1).FixedUnder(leftEquipment, 15).FixedRightOf(hotbar, 20);
        // Each entry gives an inventory index, columns, slot order and bounds; its position i
        // becomes the key "slots" + i, which is used again when grids is filled.
        var layouts = new[]
        {
            (inventory: SearchProtocol.Character, columns: 1, slots: new[] { 12 }, bounds: hands),
            (inventory: SearchProtocol.Character, columns: 1, slots: new[] { 13 }, bounds: head),
            (inventory: SearchProtocol.Character, columns: 1, slots: new[] { 14 }, bounds: torso),
            (inventory: SearchProtocol.Character, columns: 1, slots: new[] { 0, 1, 2, 11, 3, 4 }, bounds: leftEquipment),
            (inventory: SearchProtocol.Character, columns: 1, slots: new[] { 6, 7, 8, 10, 5, 9 }, bounds: rightEquipment),
            (inventory: SearchProtocol.Backpack, columns: 4, slots: new[] { 0, 1, 2, 3 }, bounds: bags),
            (inventory: SearchProtocol.Hotbar, columns: 10, slots: new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 }, bounds: hotbar),
            (inventory: SearchProtocol.Hotbar, columns: 1, slots: new[] { 11 }, bounds: cursor),
        };
        var padding = ElementBounds.Fill.WithFixedPadding(GuiStyle.ElementToDialogPadding);
        padding.BothSizing = ElementSizing.FitToChildren;
        var bounds = ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.LeftMiddle).WithFixedAlignmentOffset(GuiStyle.DialogToScreenPadding, 0);
        // No-op slot callback, because OnMouseDown sends clicks to the server instead of applying
        // them locally.
        Action<object> action = _ => { };
        // Clears the earlier composers so a re-compose replaces the dialog instead of stacking a
        // second one.
        ClearComposers();
        var composer = capi.Gui.CreateCompo("aegiscombat-search", bounds)
            .AddShadedDialogBG(padding)
            .AddDialogTitleBar(DialogTitle, () => TryClose())
            .BeginChildElements(padding)
            .AddInset(modelBounds, 0, 0.85f);
        for (var i = 0; i < layouts.Length; i++)
            composer.AddItemSlotGrid(inventories[layouts[i].inventory], action, layouts[i].columns, layouts[i].slots, layouts[i].bounds, "slots" + i);
        SingleComposer = composer
            .AddVerticalScrollbar(onScroll, scrollbar, "scrollbar")
            .AddInset(scrollClip, 3, 0.85f)
            .BeginClip(clip)
            .AddItemSlotGridExcl(inventories[SearchProtocol.Backpack], action, 6, new[] { 0, 1, 2, 3 }, backpackContents, "contents")
            .EndClip()
            .EndChildElements()
            .Compose();
        // Visible height against total content height, which sets the scroll range.
        SingleComposer.GetScrollbar("scrollbar").SetHeights((float)backpackView.fixedHeight, (float)(backpackContents.fixedHeight + slot));
        grids.Clear();
        for (var i = 0; i < layouts.Length; i++) grids.Add((layouts[i].inventory, SingleComposer.GetSlotGrid("slots" + i)));
        // The backpack contents grid is added last, after the layouts in their own order.
        grids.Add((SearchProtocol.Backpack, SingleComposer.GetSlotGridExcl("contents")));
        foreach (var (_, grid) in grids) grid.KeyboardControlEnabled = false;
    }

    /// <summary>
    /// Backpack slots minus the four bag slots, divided by six columns and rounded up: 20 slots
    /// give 16/6 = 2.67, so 3 rows; with only the four bags it gives 0.
    /// </summary>
    int contentRows() => (int)Math.Ceiling((inventories[SearchProtocol.Backpack].Count - 4) / 6f);

    void onScroll(float value)
    {
        var bounds = SingleComposer.GetSlotGridExcl("contents").Bounds;
        // Moves the contents up by the scroll value from a fixed top offset, then recalculates
        // world bounds so the change takes effect.
        bounds.fixedY = 10 - GuiElementItemSlotGridBase.unscaledSlotPadding - value;
        bounds.CalcWorldBounds();
    }

    void onBackpackModified(int slot)
    {
        // Re-composes only when the row count changes: going from 16 to 18 content slots stays at
        // 3 rows and keeps the current composer.
        if (contentRows() != rows) compose();
    }

    void onKeyDown(KeyEvent args)
    {
        var slot = capi.World.Player.InventoryManager.CurrentHoveredSlot;
        // Acts only while the hovered slot belongs to one of the searched player's inventories.
        if (slot == null || !Array.Exists(inventories, inventory => inventory == slot.Inventory)) return;
        // Swallows the drop-item and drop-items hotkeys, so a hovered slot of the searched player
        // cannot be dropped from.
        if (args.KeyCode == capi.Input.GetHotKeyByCode("dropitem")?.CurrentMapping.KeyCode
            || args.KeyCode == capi.Input.GetHotKeyByCode("dropitems")?.CurrentMapping.KeyCode)
            args.Handled = true;
    }
}
