namespace TagWatch;

/// 3M field keys for the decoded-elements dictionary, and the defaults used
/// for 3M fields left empty.
public static class ThreeMField
{
    public const string ItemId = "ItemId";
    public const string SetMember = "SetMember";
    public const string SetSize = "SetSize";
    public const string ItemType = "ItemType";
    public const string BranchId = "BranchId";
    public const string LibraryId = "LibraryId";
    public const string VariableData = "VariableData";

    /// Defaults for absent data: set 1 of 1, untyped, library and branch 0,
    /// zero variable data.
    public static readonly IReadOnlyDictionary<string, string> Defaults =
        new Dictionary<string, string>
        {
            [SetMember] = "1",
            [SetSize] = "1",
            [ItemType] = "00",
            [BranchId] = "0",
            [LibraryId] = "0",
            [VariableData] = "0",
        };
}
