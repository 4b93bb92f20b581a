using System.Text.RegularExpressions;

namespace TagWatch;

/// Conversion outcome: the converted model plus warnings for data that had no
/// equivalent target field and was dropped (empty list = lossless conversion).
public record ConversionResult(TagDataModel Model, IReadOnlyList<string> Warnings);

/// Converts a tag's field data between the 3M map and the NISO element layout.
/// Shared fields (item ID, set size/member) map directly when valid. Fields with
/// no counterpart in the target format (3M item type, library/branch IDs and
/// variable data; NISO owner institution, media formats and other elements) are
/// dropped and reported as warnings.
public static class TagFormatConverter
{
    /// Converts <paramref name="source"/> to <paramref name="targetFormat"/>.
    /// <paramref name="targetMapVersion"/> applies when converting TO 3M.
    public static ConversionResult Convert(TagDataModel source, TagFormat targetFormat, byte targetMapVersion)
    {
        // One warnings list is filled by whichever direction runs and is returned in the result.
        var warnings = new List<string>();
        return targetFormat switch
        {
            TagFormat.Niso => ToNiso(source, warnings),
            TagFormat.ThreeM => ToThreeM(source, targetMapVersion, warnings),
            _ => throw new NotSupportedException($"Unknown target format {targetFormat}"),
        };
    }

    private static ConversionResult ToNiso(TagDataModel source, List<string> warnings)
    {
        var elements = new Dictionary<string, string>();
        var rawElements = new Dictionary<int, NisoRawElement>();

        if (source.Format == TagFormat.ThreeM)
        {
            // Only the item ID and set fields carry over from 3M. The item ID is copied without
            // checks.
            string itemId = source.Elements.GetValueOrDefault(ThreeMField.ItemId) ?? "";
            if (!string.IsNullOrEmpty(itemId))
            {
                elements["PrimaryItemId"] = itemId; // OID 1
                rawElements[1] = NisoTagEncoder.EncodeElement(1, itemId);
            }

            // Set parts map to Set Information (OID 4). Two NISO forms:
            //   total < 10 : {total}{part}                (one ASCII digit each)
            //   total ≥ 10 : {total}{part} zero-padded    (two digits each)
            // 3M allows 1–15 as separate 4-bit fields; NISO 4-digit form allows total
            // ≤ 99 and part ≤ 99, so anything within 99 round-trips.
            if (int.TryParse(source.Elements.GetValueOrDefault(ThreeMField.SetMember), out int member)
                && int.TryParse(source.Elements.GetValueOrDefault(ThreeMField.SetSize), out int size)
                && member >= 1 && member <= size && size >= 1 && size <= 15)
            {
                // Size 3 with member 2 gives "32", and size 12 with member 5 gives "1205". If
                // either field is missing, unparseable or out of range, Set Information is left
                // out and no warning is added.
                string setInfo = size <= 9 ? $"{size}{member}" : $"{size:D2}{member:D2}";
                elements["SetInformation"] = setInfo;
                rawElements[4] = NisoTagEncoder.EncodeElement(4, setInfo);
            }

            // The indexer is reached only after GetValueOrDefault found a non-empty value, so the
            // key exists.
            if (!string.IsNullOrEmpty(source.Elements.GetValueOrDefault(ThreeMField.ItemType)))
                warnings.Add("Item Type (0x" + source.Elements[ThreeMField.ItemType] + ") has no direct NISO equivalent — NISO uses ONIX/MARC media format codes (OIDs 7/8/19); it will be lost");

            bool hasInst = !string.IsNullOrEmpty(source.Elements.GetValueOrDefault(ThreeMField.LibraryId))
                        || !string.IsNullOrEmpty(source.Elements.GetValueOrDefault(ThreeMField.BranchId));
            if (hasInst)
                warnings.Add("Library ID / Branch ID have no NISO equivalent — NISO uses ISIL codes for institution identity (OID 3); they will be lost");

            if (!string.IsNullOrEmpty(source.Elements.GetValueOrDefault(ThreeMField.VariableData)))
                warnings.Add("Variable Data has no NISO equivalent and will be lost");
        }
        else
        {
            // A NISO source has every element and raw encoding copied into new dictionaries, and
            // no warnings are added.
            foreach (var (k, v) in source.Elements)
            {
                elements[k] = v;
            }
            if (source.NisoElements is not null)
            {
                foreach (var (oid, raw) in source.NisoElements)
                {
                    rawElements[oid] = raw;
                }
            }
        }

        return new ConversionResult(new TagDataModel
        {
            Format = TagFormat.Niso,
            Elements = elements,
            NisoElements = rawElements,
        }, warnings);
    }

    private static ConversionResult ToThreeM(TagDataModel source, byte mapVersion, List<string> warnings)
    {
        var elements = new Dictionary<string, string>();
        string? itemId;

        if (source.Format == TagFormat.Niso)
        {
            itemId = source.Elements.GetValueOrDefault("PrimaryItemId");
            string? nisoSetInfo = source.Elements.GetValueOrDefault("SetInformation");
            // The digit check comes first so the int.Parse calls below cannot throw. Other lengths
            // yield (-1, -1) and are skipped.
            if (!string.IsNullOrEmpty(nisoSetInfo) && nisoSetInfo.All(char.IsAsciiDigit))
            {
                (int size, int member) = nisoSetInfo.Length switch
                {
                    2 => (nisoSetInfo[0] - '0', nisoSetInfo[1] - '0'),
                    4 => (int.Parse(nisoSetInfo[..2]), int.Parse(nisoSetInfo[2..])),
                    6 => (int.Parse(nisoSetInfo[..3]), int.Parse(nisoSetInfo[3..])),
                    _ => (-1, -1),
                };
                // A zero total or part fails here and writes no set fields, so the 1-of-1 defaults
                // apply later.
                if (size >= 1 && member >= 1)
                {
                    // 3M's SET_MEMBER/SET_SIZE are 4-bit fields (max 15). NISO's 6-digit
                    // wire format allows totals/parts up to 255, which a 3M tag cannot
                    // represent — drop the whole field with a warning rather than write
                    // out-of-range values.
                    if (size > 15)
                    {
                        warnings.Add($"Set size {size} exceeds 3M's 4-bit maximum of 15; set information will be lost");
                    }
                    else if (member > 15)
                    {
                        warnings.Add($"Part number {member} exceeds 3M's 4-bit maximum of 15; set information will be lost");
                    }
                    else
                    {
                        elements[ThreeMField.SetSize] = size.ToString();
                        elements[ThreeMField.SetMember] = member.ToString();
                    }
                }
            }
            if (!string.IsNullOrEmpty(source.Elements.GetValueOrDefault("OwnerLibrary")))
                warnings.Add("Owner institution \"" + source.Elements["OwnerLibrary"] + "\" (ISIL code, OID 3) has no 3M equivalent — 3M uses numeric Library/Branch IDs; it will be lost");
            bool hasMedia = !string.IsNullOrEmpty(source.Elements.GetValueOrDefault("OnixMediaFormat"))
                         || !string.IsNullOrEmpty(source.Elements.GetValueOrDefault("MarcMediaFormat"))
                         || !string.IsNullOrEmpty(source.Elements.GetValueOrDefault("MediaFormat"));
            if (hasMedia)
                warnings.Add("Media format fields (ONIX/MARC/Other, OIDs 7/8/19) have no direct 3M equivalent — 3M uses proprietary Item Type hex codes; they will be lost");
            // Keys already handled or warned about above are excluded so they are not reported
            // twice.
            var drop = new HashSet<string>{ "PrimaryItemId", "SetInformation", "OwnerLibrary",
                "OnixMediaFormat", "MarcMediaFormat", "MediaFormat" };
            foreach (var (k, v) in source.Elements)
            {
                if (!drop.Contains(k) && !string.IsNullOrEmpty(v))
                    warnings.Add(SplitCamelCase(k) + " has no 3M equivalent and will be lost");
            }
        }
        else
        {
            itemId = source.Elements.GetValueOrDefault(ThreeMField.ItemId);
            // These literals equal the ThreeMField keys. Missing fields become "" so the defaults
            // below fill them.
            foreach (string key in new[] { "SetMember", "SetSize", "ItemType", "BranchId", "LibraryId", "VariableData" })
            {
                elements[key] = source.Elements.GetValueOrDefault(key) ?? "";
            }
        }

        // Fill defaults for any 3M field left empty.
        foreach (var (key, defaultVal) in ThreeMField.Defaults)
        {
            // This runs after both branches, so a NISO source also gets set 1 of 1, type 00 and
            // zero IDs. ItemId has no default.
            if (string.IsNullOrEmpty(elements.GetValueOrDefault(key)))
                elements[key] = defaultVal;
        }

        // Validate item ID against the 3M target map, clearing with a warning if unusable.
        // Map 3 takes numeric IDs only (64-bit); other maps take up to 16 printable ASCII characters.
        if (mapVersion == 3)
        {
            // Map 3 applies no length limit. Any digit string that fits a ulong, up to 20 digits,
            // is kept.
            if (!string.IsNullOrEmpty(itemId))
            {
                if (!itemId.All(char.IsAsciiDigit))
                {
                    warnings.Add("Item ID \"" + itemId + "\" contains non-numeric characters; map 0x03 is numeric only, so it will be cleared");
                    itemId = null;
                }
                else if (!ulong.TryParse(itemId, out _))
                {
                    // ulong.TryParse fails on overflow, e.g. for "18446744073709551616".
                    warnings.Add("Item ID \"" + itemId + "\" exceeds the 64-bit numeric range and will be cleared");
                    itemId = null;
                }
            }
        }
        else if (!string.IsNullOrEmpty(itemId))
        {
            // '~' is 0x7E, so this is the same printable range the editor validator enforces.
            if (itemId.Any(c => c < '\x20' || c > '~'))
            {
                warnings.Add("Item ID \"" + itemId + "\" contains non-printable ASCII characters and will be cleared");
                itemId = null;
            }
            else if (itemId.Length > 16)
            {
                warnings.Add($"Item ID \"{itemId}\" is {itemId.Length} characters; only the first 16 will be kept");
                // Longer IDs are truncated rather than cleared, so a 20-character ID keeps its
                // first 16.
                itemId = itemId[..16];
            }
        }
        // A cleared or absent ID is stored as null under ItemId.
        elements[ThreeMField.ItemId] = itemId;

        var model = new TagDataModel
        {
            Format = TagFormat.ThreeM,
            Elements = elements,
            ThreeMMapVersion = mapVersion,
        };
        return new ConversionResult(model, warnings);
    }

    internal static string SplitCamelCase(string s)
        => Regex.Replace(s, "(?<=[a-z])(?=[A-Z])", " ");
}
