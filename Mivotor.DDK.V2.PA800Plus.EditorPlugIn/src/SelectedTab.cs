namespace Mivotor.DDK.V2.PA800Plus.EditorPlugIn
{
    /// <summary>The tab shown on the right of the time program: the tab control's index (Commands first).</summary>
    internal enum SelectedTab
    {
        Unknown = -1,
        Commands = 0,
        Properties = 1,
    }
}
