/*
 * Declares plain data nested in the phone app class: a text style record with default font size,
 * size range, a four-component color starting at all ones, and alignment codes, plus two tab enums
 * numbered from zero.
 */
namespace NightlyDealerReports;

public sealed partial class DealerReportsPhoneApp : S1API.PhoneApp.PhoneApp
{
    public sealed partial class SceneText
    {
        public string value { get; set; } = "";
        public float fontSize { get; set; } = 20f;
        public float fontSizeMin { get; set; } = 12f;
        public float fontSizeMax { get; set; } = 30f;
        public float[] color { get; set; } = new float[] { 1f, 1f, 1f, 1f };
        public int horizontalAlignment { get; set; } = 2;
        public int verticalAlignment { get; set; } = 512;
    }

    private enum ActiveTab
    {
        Overview = 0,
        Inventory = 1,
        Activity = 2,
        Settings = 3,
    }

    /// <summary>
    /// Unlike ActiveTab, CustomTab puts Home at zero, so each shared tab name has a number one
    /// higher here and casting between the two enums by value does not map names.
    /// </summary>
    private enum CustomTab
    {
        Home = 0,
        Overview = 1,
        Inventory = 2,
        Activity = 3,
        Settings = 4,
    }
}
