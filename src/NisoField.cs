/*
 * Names the NISO data elements as string constants and maps each element number to its name
 * through ByOid, where element n sits at index n. There are 26 named elements, so indexes 1 to 26
 * return a name. Index 0 holds an empty string, and any index above 26 is outside the array.
 */
namespace TagWatch;

public static class NisoField
{
    /// <summary>
    /// Each constant's value is the same text as its own name.
    /// </summary>
    public const string PrimaryItemId             = "PrimaryItemId";
    public const string TagContentKey             = "TagContentKey";
    public const string OwnerLibrary              = "OwnerLibrary";
    public const string SetInformation            = "SetInformation";
    public const string TypeOfUsage               = "TypeOfUsage";
    public const string ShelfLocation             = "ShelfLocation";
    public const string OnixMediaFormat           = "OnixMediaFormat";
    public const string MarcMediaFormat           = "MarcMediaFormat";
    public const string SupplierIdentifier        = "SupplierIdentifier";
    public const string OrderNumber               = "OrderNumber";
    public const string IllBorrowingInstitution   = "IllBorrowingInstitution";
    public const string IllBorrowingTransactionNumber = "IllBorrowingTransactionNumber";
    public const string Gs1Identifier             = "Gs1Identifier";
    public const string AlternativeUniqueItemIdentifier = "AlternativeUniqueItemIdentifier";
    public const string LocalDataA                = "LocalDataA";
    public const string LocalDataB                = "LocalDataB";
    public const string Title                     = "Title";
    public const string ProductIdentifier         = "ProductIdentifier";
    public const string MediaFormat               = "MediaFormat";
    public const string SupplyChainStage          = "SupplyChainStage";
    public const string SupplierInvoiceNumber     = "SupplierInvoiceNumber";
    public const string AlternativeItemIdentifier = "AlternativeItemIdentifier";
    public const string AlternativeOwnerInstitution = "AlternativeOwnerInstitution";
    public const string SubsidiaryOfOwnerInstitution = "SubsidiaryOfOwnerInstitution";
    public const string AlternativeIllBorrowingInstitution = "AlternativeIllBorrowingInstitution";
    public const string LocalDataC                = "LocalDataC";

    /// <summary>
    /// Position carries meaning here: ByOid[3] is OwnerLibrary and ByOid[26] is LocalDataC.
    /// Inserting or reordering an entry shifts the mapping of every later element number.
    /// </summary>
    internal static readonly string[] ByOid =
    [
        "",   // 0 unused
        PrimaryItemId, TagContentKey, OwnerLibrary, SetInformation,
        TypeOfUsage, ShelfLocation, OnixMediaFormat, MarcMediaFormat,
        SupplierIdentifier, OrderNumber, IllBorrowingInstitution,
        IllBorrowingTransactionNumber, Gs1Identifier,
        AlternativeUniqueItemIdentifier, LocalDataA, LocalDataB, Title,
        ProductIdentifier, MediaFormat, SupplyChainStage,
        SupplierInvoiceNumber, AlternativeItemIdentifier,
        AlternativeOwnerInstitution, SubsidiaryOfOwnerInstitution,
        AlternativeIllBorrowingInstitution, LocalDataC
    ];
}
