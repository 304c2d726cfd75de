namespace DralaFen.App.Models;

/// <summary>Built positionally by the toast gallery, or with an initialiser where only the reason matters.</summary>
public sealed record SkippedInputInfo(int SlotIndex = 0, string FileName = "", string DisplayName = "",
    InputKind Kind = default, InputType Type = default)
{
    public string Reason { get; init; } = "";
    public bool IsCapacity { get; init; }
}

public sealed record ReorderArgs(int SourceIndex, int TargetIndex);

public sealed record ReconnectCameraArgs(InputSlot Slot, AddCameraArgs Args);
