/*
 * Names two pack source kinds; Folder, with value zero, is the default value.
 */
namespace ProjectQuint.Library
{
    public enum BmsPackSourceKind
    {
        Folder,
        ExtractedZip
    }
}
