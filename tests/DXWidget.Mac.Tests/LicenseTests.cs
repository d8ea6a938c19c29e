using App.Strings;
using DxSpots;

namespace DXWidget.Mac.Tests;

public class LicenseTests
{
    [Fact]
    public void PastedLicenceThatCannotBeVerifiedIsRefusedAndNotSaved()
    {
        var pasted = StringTable.PlanKey() + "=" + StringTable.StandardPlan() + "|" + StringTable.ExpiresKey() + "=2099-01-01"
            + StringTable.SignatureSeparator() + Convert.ToBase64String(new byte[64]);

        var result = LicenseManager.SaveLicense(pasted);

        Assert.False(result.IsActive);
        Assert.Equal(StringTable.EmptyText(), LicenseManager.LoadLicenseText());
        Assert.False(LicenseManager.HasActiveLicense());
    }

    [Fact]
    public void TextWithoutSeparatorIsRefusedAsBadlyFormed()
    {
        var result = LicenseManager.EvaluateLicenseText(StringTable.PlanKey() + "=" + StringTable.StandardPlan());

        Assert.False(result.IsActive);
        Assert.Equal(StringTable.InvalidFormatMessage(), result.Message);
    }
}
