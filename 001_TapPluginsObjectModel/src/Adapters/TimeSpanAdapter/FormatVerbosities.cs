/*
 * Enumerates formatting verbosity levels; TimeSpanEditorAttribute defaults to Normal.
 */
namespace Tap.Plugins.ObjectModel.Adapters.TimeSpanAdapter
{
    internal enum FormatVerbosities
    {
        SuperBrief,
        Brief,
        Normal,
        Verbose,
    }
}
