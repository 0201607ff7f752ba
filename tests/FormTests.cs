/*
 * Checks the form on its own, with no device: the title and version label at start-up, the colour
 * the address field takes as it is edited, and the refusal of bad addresses. Each check follows
 * directly from setting Text or clicking, so no message pumping is needed.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace _500082_MarsDataDownloadTool.Tests
{
    public class FormTests
    {
        [Fact]
        public void FormOpensWithProgramVersionInTheCorner()
        {
            using (var driver = new FormDriver())
            {
                Assert.True(driver.Form.Visible);
                Assert.Equal("500082 Mars Data Download Tool", driver.Form.Text);
                // Matches the value FenmelinVersion.GetVersion returns.
                Assert.Equal(typeof(MarsDataDownloadTool).Assembly.GetName().Version.ToString(), driver["firmwareVersionLabel"].Text);
            }
        }

        [Fact]
        public void IpFieldTurnsGreenForAnAddressAndPinkOtherwise()
        {
            using (var driver = new FormDriver())
            {
                var ipField = driver["IpAddressTextBox"];
                // The colour follows each Text change at once. A bare address and one with a port
                // both count as valid, while an octet over 255 and an empty field do not.
                ipField.Text = "127.0.0.1";
                Assert.Equal(Color.PaleGreen, ipField.BackColor);
                ipField.Text = "999.1.1.1";
                Assert.Equal(Color.Pink, ipField.BackColor);
                ipField.Text = "127.0.0.1:8080";
                Assert.Equal(Color.PaleGreen, ipField.BackColor);
                ipField.Text = "";
                Assert.Equal(Color.Pink, ipField.BackColor);
            }
        }

        [Fact]
        public void DownloadWithAnEmptyOrInvalidAddressShowsAnErrorAndStartsNothing()
        {
            using (var driver = new FormDriver())
            {
                driver.Click("downloadButton");
                driver["IpAddressTextBox"].Text = "999.1.1.1";
                driver.Click("downloadButton");
                driver["IpAddressTextBox"].Text = "Mars 127.0.0.1";
                driver.Click("downloadButton");
                // 99999 is above 65535, the highest TCP port.
                driver["IpAddressTextBox"].Text = "127.0.0.1:99999";
                driver.Click("downloadButton");

                // Each of the four clicks shows exactly one box and starts no download: the cancel
                // button and progress bar stay hidden, and the download button stays enabled.
                Assert.Equal(new[] { "Invalid Ip Address", "Invalid Ip Address", "Invalid Ip Address", "Invalid Ip Address" }, driver.Captions);
                Assert.False(driver["cancelButton"].Visible);
                Assert.False(driver["downloadProgressBar"].Visible);
                Assert.True(driver["downloadButton"].Enabled);
            }
        }
    }
}
