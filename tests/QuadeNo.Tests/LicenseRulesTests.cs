using QuadeNo.License;

namespace QuadeNo.Tests;

public class LicenseInfoTests
{
    [Fact]
    public void DaysRemainingWarningAndDisplayTexts()
    {
        var info = new LicenseInfo { Plan = PlanCode.Biz, ExpiresAt = DateTime.Now.AddDays(10.5) };
        Assert.Equal(10, info.DaysRemaining);
        Assert.True(info.ShouldShowExpiryWarning);
        Assert.Equal("残り 10 日", info.DaysRemainingDisplayJa);
        Assert.Equal("10 days left", info.DaysRemainingDisplayEn);
        Assert.Equal("BIZ", info.PlanDisplayName);

        info.ExpiresAt = DateTime.Now.AddDays(1.5);
        Assert.Equal("1 day left", info.DaysRemainingDisplayEn);

        info.ExpiresAt = DateTime.Now.AddDays(-2);
        Assert.True(info.IsExpired);
        Assert.Equal(0, info.DaysRemaining);
        Assert.False(info.ShouldShowExpiryWarning);
        Assert.Equal("期限切れ", info.DaysRemainingDisplayJa);

        info.ExpiresAt = DateTime.Now.AddDays(45);
        Assert.False(info.ShouldShowExpiryWarning);
    }

    [Fact]
    public void EnterpriseIsUnlimitedAndNoDateShowsADash()
    {
        Assert.Equal("無期限", new LicenseInfo { Plan = PlanCode.Ent, ExpiresAt = DateTime.Now }.DaysRemainingDisplayJa);
        var free = new LicenseInfo();
        Assert.Equal(PlanCode.Free, free.Plan);
        Assert.Equal("FREE", free.PlanDisplayName);
        Assert.Null(free.DaysRemaining);
        Assert.Equal("-", free.DaysRemainingDisplayEn);
    }

    [Theory]
    [InlineData(PlanCode.Free, false, false, false)]
    [InlineData(PlanCode.Trial, true, true, true)]
    [InlineData(PlanCode.Biz, false, false, false)]
    [InlineData(PlanCode.Pro, false, false, true)]
    [InlineData(PlanCode.Ent, true, true, false)]
    [InlineData(PlanCode.Legacy, false, false, true)]
    public void PlanGates(PlanCode plan, bool collab, bool python, bool multiFile)
    {
        Assert.Equal(collab, plan.HasCollabFeatures());
        Assert.Equal(python, plan.HasPythonFeatures());
        Assert.Equal(multiFile, plan.HasMultiFileProjects());
        Assert.True(plan.HasAiFeatures() && plan.HasFileCollectionFeatures());
    }
}
