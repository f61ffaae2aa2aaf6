namespace TalneNex.App;

/// <summary>Forms that derive from this get localization and right-to-left
/// applied on load without wiring it up by hand.</summary>
public class LocalizedForm : Form
{
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // This runs after base.OnLoad, so text set by Load handlers is captured as the Spanish
        // source.
        Localizer.Apply(this);
    }
}
