/// <summary>
/// Holds two fixed 64-digit hexadecimal digest strings named Module and Dictionary.
/// </summary>
internal static class PayloadHashes
{
    public const string Module = "e6a9d03340a8c36c8e4988f4b789bc5c335d7f76fd8c8ebd3b97cb4e3a157e37";
    public const string Dictionary = "ce02595d60ca4362cbebce6b4dd02f176d2f1af0aded7ce6168a5c27d9907a8f";
}
