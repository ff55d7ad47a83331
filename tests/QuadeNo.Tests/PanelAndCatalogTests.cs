using System.ComponentModel;
using QuadeNo.Config;
using QuadeNo.License;
using QuadeNo.UI;

namespace QuadeNo.Tests;

public class PanelViewModelBaseTests
{
    private sealed class Panel(PanelDefinition definition, InsightLicenseManager? licenseManager = null)
        : PanelViewModelBase(definition, licenseManager);

    [Fact]
    public void OpenCloseAndToggleRaiseChanges()
    {
        var panel = new Panel(InsightIcons.Panels.History);
        var changed = new List<string?>();
        ((INotifyPropertyChanged)panel).PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        Assert.True(panel.IsAvailable);
        panel.Open();
        Assert.True(panel.IsOpen);
        panel.Toggle();
        Assert.False(panel.IsOpen);
        panel.Toggle();
        panel.Close();
        Assert.False(panel.IsOpen);
        Assert.Equal(["IsOpen", "IsOpen", "IsOpen", "IsOpen"], changed);
    }

    [Fact]
    public void APlanFeatureGatesOpening()
    {
        // Unlicensed: the plan is Free until the licence server has verified a key.
        var unlicensed = new InsightLicenseManager("IOSH", TestEnvironment.NewFolder(), TestEnvironment.StandInUrl);
        var python = new Panel(new PanelDefinition("\uE943", 300, 200, PlanCodeExtensions.HasPythonFeatures), unlicensed);
        Assert.False(python.IsAvailable);
        python.Open();
        python.Toggle();
        Assert.False(python.IsOpen);
        var withoutManager = new Panel(python.Definition);
        withoutManager.Open();
        Assert.False(withoutManager.IsOpen);

        var ai = new Panel(InsightIcons.Panels.AI, unlicensed);
        Assert.True(ai.IsAvailable);
        ai.Toggle();
        Assert.True(ai.IsOpen);
    }

    [Fact]
    public void WidthStartsAtTheDefaultAndStaysAtOrAboveTheMinimum()
    {
        var panel = new Panel(InsightIcons.Panels.History);
        Assert.Equal(260, panel.Width);
        panel.Width = 400;
        Assert.Equal(400, panel.Width);
        panel.Width = -40;
        Assert.Equal(180, panel.Width);
    }
}

public class LemonSqueezyCatalogTests
{
    [Fact]
    public void KnownProductsHaveCheckoutLinksAndUnknownOnesNone()
    {
        var (personal, business) = LemonSqueezyCatalog.GetCheckoutUrls("iosh", "ja");
        Assert.StartsWith("https://", personal);
        Assert.Contains("iosh", personal);
        Assert.NotEqual(personal, business);
        Assert.Equal(("", ""), LemonSqueezyCatalog.GetCheckoutUrls("NOPE", "en"));
    }
}
