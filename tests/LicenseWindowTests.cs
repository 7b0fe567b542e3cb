/*
 * Checks that LicenseViewModel shows the licence's day, month and year as a two-digit day and
 * month and a four-digit year, joined by dots.
 */
using VRD_Control;
using VrdWpfControlsLibrary;
using Xunit;

namespace Tests
{
    public class LicenseWindowTests
    {
        [Fact]
        public void ExpiryDateIsDayMonthYear()
        {
            var license = new License { Day = 7, Month = 4, Year = 2027 };

            Assert.Equal("07.04.2027", new LicenseViewModel(license).LicenseExpireDate);
        }
    }
}
