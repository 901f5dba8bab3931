// Stand-in of the game's dialog toolkit (Vintage Story API): bounds really lay out and hit-test, slot grids
// really hold the slots they show; nothing is painted.
using Vintagestory.API.Common;

namespace Vintagestory.API.Client;

public enum EnumDialogArea { None, LeftMiddle }
public enum ElementSizing { Fixed, FitToChildren, Fill }

public static class GuiStyle
{
    public const double ElementToDialogPadding = 20, DialogToScreenPadding = 10;
}

public static class GuiElement
{
    public static double scaled(double value) => value * Config.RuntimeEnv.GUIScale;
}

/// <summary>A box placed relative to its parent; positions are worked out whenever they are read.</summary>
public class ElementBounds
{
    public double fixedX, fixedY, fixedWidth, fixedHeight, fixedOffsetX, fixedOffsetY, fixedPaddingX, fixedPaddingY, alignmentOffsetX, alignmentOffsetY;
    public ElementBounds ParentBounds;
    public readonly List<ElementBounds> ChildBounds = [];
    public EnumDialogArea Alignment;
    public ElementSizing BothSizing;
    /// <summary>
    /// Alignment is stored but never read here: a root box sits at its alignment offset alone,
    /// while the game places an aligned dialog against its area of the screen.
    /// </summary>
    public double renderX => (ParentBounds == null ? alignmentOffsetX : ParentBounds.renderX + ParentBounds.fixedPaddingX) + fixedX + fixedOffsetX;
    public double renderY => (ParentBounds == null ? alignmentOffsetY : ParentBounds.renderY + ParentBounds.fixedPaddingY) + fixedY + fixedOffsetY;
    public double OuterWidth => (BothSizing == ElementSizing.FitToChildren ? ChildBounds.Select(child => child.fixedX + child.fixedOffsetX + child.OuterWidth).DefaultIfEmpty(0).Max() : fixedWidth) + 2 * fixedPaddingX;
    public double OuterHeight => (BothSizing == ElementSizing.FitToChildren ? ChildBounds.Select(child => child.fixedY + child.fixedOffsetY + child.OuterHeight).DefaultIfEmpty(0).Max() : fixedHeight) + 2 * fixedPaddingY;
    public static ElementBounds Fill => new() { BothSizing = ElementSizing.Fill };
    public static ElementBounds Fixed(double x, double y, double width, double height) => new() { fixedX = x, fixedY = y, fixedWidth = width, fixedHeight = height };
    public bool PointInside(double x, double y) => x >= renderX && x < renderX + OuterWidth && y >= renderY && y < renderY + OuterHeight;
    // Positions are computed on read, so there is nothing to cache here.
    public void CalcWorldBounds() { }
    public ElementBounds WithParent(ElementBounds parent) { if (ParentBounds == null) { ParentBounds = parent; parent.ChildBounds.Add(this); } return this; }
    public ElementBounds FixedGrow(double width, double height) { fixedWidth += width; fixedHeight += height; return this; }
    public ElementBounds FixedRightOf(ElementBounds other, double space = 0) { fixedX = other.fixedX + other.OuterWidth + space; return this; }
    public ElementBounds FixedUnder(ElementBounds other, double space = 0) { fixedY = other.fixedY + other.OuterHeight + space; return this; }
    public ElementBounds WithFixedPadding(double padding) { fixedPaddingX = fixedPaddingY = padding; return this; }
    public ElementBounds WithAlignment(EnumDialogArea alignment) { Alignment = alignment; return this; }
    public ElementBounds WithFixedAlignmentOffset(double x, double y) { alignmentOffsetX = x; alignmentOffsetY = y; return this; }
    public ElementBounds CopyOffsetedSibling() => Fixed(fixedX, fixedY, fixedWidth, fixedHeight).WithParent(ParentBounds);

    public ElementBounds ForkBoundingParent(double left, double top, double right, double bottom)
    {
        var parent = Fixed(fixedX, fixedY, fixedWidth + left + right, fixedHeight + top + bottom);
        (fixedX, fixedY) = (left, top);
        return WithParent(parent).ParentBounds;
    }
}

public static class ElementStdBounds
{
    public const double SlotSize = 48;
    public static ElementBounds AutosizedMainDialog => new() { BothSizing = ElementSizing.FitToChildren };
    public static ElementBounds SlotGrid(EnumDialogArea alignment, double x, double y, int columns, int rows) =>
        ElementBounds.Fixed(x, y, columns * (SlotSize + GuiElementItemSlotGridBase.unscaledSlotPadding), rows * (SlotSize + GuiElementItemSlotGridBase.unscaledSlotPadding)).WithAlignment(alignment);
    public static ElementBounds VerticalScrollbar(ElementBounds parent) => ElementBounds.Fixed(parent.fixedX + parent.OuterWidth + 3, parent.fixedY, 20, parent.OuterHeight);
}

public abstract class GuiElementItemSlotGridBase
{
    public const double unscaledSlotPadding = 3;
    public IInventory Inventory;
    public ElementBounds Bounds;
    public ElementBounds[] SlotBounds = [];
    public readonly Datastructures.OrderedDictionary<int, ItemSlot> renderedSlots = [];
    public bool KeyboardControlEnabled = true;
    public void OnGuiClosed(ICoreClientAPI capi) { }
}

public class GuiElementItemSlotGrid : GuiElementItemSlotGridBase
{
    public GuiElementItemSlotGrid(IInventory inventory, int columns, IEnumerable<int> slots, ElementBounds bounds)
    {
        Inventory = inventory; Bounds = bounds;
        foreach (int id in slots.Where(id => id < inventory.Count)) renderedSlots.Add(id, inventory[id]);
        double step = ElementStdBounds.SlotSize + unscaledSlotPadding;
        SlotBounds = [.. renderedSlots.Select((_, i) => ElementBounds.Fixed(i % columns * step, i / columns * step, ElementStdBounds.SlotSize, ElementStdBounds.SlotSize).WithParent(bounds))];
    }
}

public class GuiElementScrollbar(Action<float> onNewValue)
{
    public float VisibleHeight, TotalHeight, CurrentValue;
    public void SetHeights(float visibleHeight, float totalHeight) => (VisibleHeight, TotalHeight) = (visibleHeight, totalHeight);
    public void Scroll(float delta) { CurrentValue = Math.Clamp(CurrentValue + delta, 0, Math.Max(0, TotalHeight - VisibleHeight)); onNewValue(CurrentValue); }
}

public class GuiComposer(ElementBounds bounds)
{
    public string Title;
    public readonly Dictionary<string, object> Elements = [];
    readonly Stack<ElementBounds> parents = new([bounds]);
    ElementBounds add(ElementBounds element) => element.WithParent(parents.Peek());
    public GuiComposer AddShadedDialogBG(ElementBounds element, bool withTitleBar = true) { add(element); return this; }
    /// <summary>
    /// onClose is dropped in this stub, so there is no title-bar close button to press, unlike the
    /// game's title bar, which calls it.
    /// </summary>
    public GuiComposer AddDialogTitleBar(string text, Action onClose) { Title = text; return this; }
    public GuiComposer BeginChildElements(ElementBounds element) { parents.Push(add(element)); return this; }
    public GuiComposer EndChildElements() { parents.Pop(); return this; }
    public GuiComposer BeginClip(ElementBounds element) { parents.Push(add(element)); return this; }
    public GuiComposer EndClip() { parents.Pop(); return this; }
    public GuiComposer AddInset(ElementBounds element, int depth = 4, float brightness = .85f) { add(element); return this; }
    public GuiComposer AddVerticalScrollbar(Action<float> onNewValue, ElementBounds element, string key) { add(element); Elements[key] = new GuiElementScrollbar(onNewValue); return this; }
    /// <summary>
    /// sendPacket is ignored here, so the grid sends no inventory packets; the game's slot grid
    /// hands the packets from slot clicks to this callback.
    /// </summary>
    public GuiComposer AddItemSlotGrid(IInventory inventory, Action<object> sendPacket, int columns, int[] selectiveSlots, ElementBounds element, string key) { Elements[key] = new GuiElementItemSlotGrid(inventory, columns, selectiveSlots, add(element)); return this; }
    public GuiComposer AddItemSlotGridExcl(IInventory inventory, Action<object> sendPacket, int columns, int[] excludingSlots, ElementBounds element, string key) =>
        AddItemSlotGrid(inventory, sendPacket, columns, [.. Enumerable.Range(0, inventory.Count).Except(excludingSlots)], element, key);
    /// <summary>
    /// Compose here only returns the composer; the game's Compose lays out and draws the added
    /// elements.
    /// </summary>
    public GuiComposer Compose() => this;
    public GuiElementScrollbar GetScrollbar(string key) => Elements.GetValueOrDefault(key) as GuiElementScrollbar;
    public GuiElementItemSlotGridBase GetSlotGrid(string key) => Elements.GetValueOrDefault(key) as GuiElementItemSlotGridBase;
    /// <summary>
    /// Both kinds of grid are one class here, so the excluding lookup is the plain one.
    /// </summary>
    public GuiElementItemSlotGridBase GetSlotGridExcl(string key) => GetSlotGrid(key);
}

public abstract class GuiDialog(ICoreClientAPI capi)
{
    protected ICoreClientAPI capi = capi;
    public GuiComposer SingleComposer;
    public abstract string DialogTitle { get; }
    public abstract string ToggleKeyCombinationCode { get; }
    public bool IsOpened() => capi.Gui.OpenedGuis.Contains(this);
    /// <summary>
    /// focused here means the same as being open, where the game keeps track of which open dialog
    /// has the focus.
    /// </summary>
    protected bool focused => IsOpened();
    public virtual bool TryOpen() { if (IsOpened()) return false; capi.Gui.Opened(this); OnGuiOpened(); return true; }
    public virtual bool TryClose() { if (!IsOpened()) return false; capi.Gui.Closed(this); OnGuiClosed(); return true; }
    public virtual void OnGuiOpened() { }
    public virtual void OnGuiClosed() { }
    public virtual void OnMouseDown(MouseEvent args) { }
    public virtual void OnRenderGUI(float deltaTime) { }
}

public abstract class GuiDialogGeneric(string dialogTitle, ICoreClientAPI capi) : GuiDialog(capi)
{
    public override string DialogTitle => dialogTitle;
    public void ClearComposers() => SingleComposer = null;
}
