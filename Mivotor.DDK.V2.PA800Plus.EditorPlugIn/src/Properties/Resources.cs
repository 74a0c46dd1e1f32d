namespace Mivotor.DDK.V2.PA800Plus.EditorPlugIn.Properties
{
    /// <summary>The plug-in's own strings (grid column headers and one error text), from Resources.resx.</summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;

        internal static global::System.Resources.ResourceManager ResourceManager =>
            resourceMan ??= new global::System.Resources.ResourceManager("Mivotor.DDK.V2.PA800Plus.EditorPlugIn.Properties.Resources", typeof(Resources).Assembly);

        internal static global::System.Globalization.CultureInfo Culture
        {
            get => resourceCulture;
            set => resourceCulture = value;
        }

        /// <summary>Looks up a localized string like "Data rate".</summary>
        internal static string Channel_Col_ChannelRate => ResourceManager.GetString("Channel_Col_ChannelRate", resourceCulture);

        /// <summary>Looks up a localized string like "Wavelength".</summary>
        internal static string Channel_Col_Wavelength => ResourceManager.GetString("Channel_Col_Wavelength", resourceCulture);

        /// <summary>Looks up a localized string like "Use reference channel".</summary>
        internal static string Channel_Col_UseReferenceChannel => ResourceManager.GetString("Channel_Col_UseReferenceChannel", resourceCulture);

        /// <summary>Looks up a localized string like "Bandwidth".</summary>
        internal static string Channel_Col_BandWidth => ResourceManager.GetString("Channel_Col_BandWidth", resourceCulture);

        /// <summary>Looks up a localized string like "Data rate".</summary>
        internal static string Channel3D_Col_DataRate => ResourceManager.GetString("Channel3D_Col_DataRate", resourceCulture);

        /// <summary>Looks up a localized string like "Min. wavelength".</summary>
        internal static string Channel3D_MinWaveLength => ResourceManager.GetString("Channel3D_MinWaveLength", resourceCulture);

        /// <summary>Looks up a localized string like "Max. wavelength".</summary>
        internal static string Channel3D_MaxWaveLength => ResourceManager.GetString("Channel3D_MaxWaveLength", resourceCulture);

        /// <summary>Looks up a localized string like "The minimum wavelength must not exceed the maximum wavelength.".</summary>
        internal static string Error_Invalid3DWavelengthLimits => ResourceManager.GetString("Error_Invalid3DWavelengthLimits", resourceCulture);
    }
}
