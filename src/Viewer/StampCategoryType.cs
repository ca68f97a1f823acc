/// <summary>
/// Stamp category kinds; Regular is 0, the default value.
/// </summary>
public enum StampCategoryType
{
    Regular = 0,
    Copy = 1,
    Recent = 2,
    NoCategory = 3
}
