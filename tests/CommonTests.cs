/*
 * Tests the shared Settings and Helpers code; each settings test runs inside Ui.Run with
 * XDG_CONFIG_HOME pointed at the folder from Ui.NewFolder and put back afterwards, and relies on
 * the settings file being kept under that variable, next to the log file. The cases cover a first
 * load with no file, a full save and reload with the proxy rule, the SHA-1 text form and the
 * squaring of ribbon icons.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using Seldadex.Outlook.Common;
using Xunit;

namespace Seldadex.Outlook.Tests
{
    public class CommonTests
    {
        private static void InNewApplicationData(Action body)
        {
            Ui.Run(() =>
                {
                    var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                    Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Ui.NewFolder());
                    // The finally restores the variable even when an assertion throws, so later
                    // tests do not keep this folder.
                    try
                    {
                        body();
                    }
                    finally
                    {
                        // A previous value of null means the variable was unset, and setting null
                        // removes it again.
                        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
                    }
                });
        }

        [Fact]
        public void FirstLoadCopiesTheDefaultsAndLoadsThem()
        {
            InNewApplicationData(() =>
                {
                    // With no saved file, loading is expected to write Settings.xml beside the log
                    // file and read its defaults.
                    var settings = new Settings();
                    settings.LoadFromFile();

                    var folder = Path.GetDirectoryName(settings.LogFilePath);
                    Assert.True(File.Exists(Path.Combine(folder, "Settings.xml")));
                    Assert.Equal("My Meeting", settings.Name);
                    Assert.True(settings.IsEmpty);
                    Assert.False(settings.UseProxy);
                    Assert.Equal(string.Empty, settings.Password.ToOrdinaryString());
                    Assert.NotNull(settings.Logo);
                    Assert.NotNull(settings.Icon);
                });
        }

        [Fact]
        public void SaveKeepsEveryValueAndTheProxyOnlyWithUseProxy()
        {
            InNewApplicationData(() =>
                {
                    new Settings().LoadFromFile();
                    var settings = new Settings
                        {
                            UserName = "anna", Password = "secret".ToSecureString(), Name = "Service", SupportEmail = "help@service.test",
                            SupportWeb = "http://service.test", TermsOfService = "Terms", InvitationText = @"{\rtf1 Join}",
                            VideoMeetingRoomName = "Room", UseProxy = true, ProxyAddress = "proxy.test", ProxyPort = 3128,
                            ProxyUserName = "proxyuser", ProxyPassword = "proxysecret"
                        };
                    settings.Save();

                    var loaded = new Settings();
                    loaded.LoadFromFile();
                    Assert.Equal("anna", loaded.UserName);
                    Assert.Equal("secret", loaded.Password.ToOrdinaryString());
                    Assert.Equal("Service", loaded.Name);
                    Assert.Equal("help@service.test", loaded.SupportEmail);
                    Assert.Equal("http://service.test", loaded.SupportWeb);
                    Assert.Equal("Terms", loaded.TermsOfService);
                    Assert.Equal(@"{\rtf1 Join}", loaded.InvitationText);
                    Assert.Equal("Room", loaded.VideoMeetingRoomName);
                    Assert.Equal("proxy.test", loaded.ProxyAddress);
                    Assert.Equal(3128, loaded.ProxyPort);
                    Assert.Equal("proxyuser", loaded.ProxyUserName);
                    Assert.Equal("proxysecret", loaded.ProxyPassword);
                    var file = File.ReadAllText(Path.Combine(Path.GetDirectoryName(settings.LogFilePath), "Settings.xml"));
                    // The plain password must not appear in the file; since proxysecret contains
                    // secret, this also checks the proxy password.
                    Assert.DoesNotContain("secret", file);

                    // With UseProxy off, the new address other.test is not written: the file still
                    // holds proxy.test, yet a load gives a null address.
                    loaded.UseProxy = false;
                    loaded.ProxyAddress = "other.test";
                    loaded.Save();
                    var withoutProxy = new Settings();
                    withoutProxy.LoadFromFile();
                    Assert.False(withoutProxy.UseProxy);
                    Assert.Null(withoutProxy.ProxyAddress);
                    Assert.Contains("proxy.test", File.ReadAllText(Path.Combine(Path.GetDirectoryName(settings.LogFilePath), "Settings.xml")));
                });
        }

        [Fact]
        public void Sha1IsUppercaseHexWithoutDashes()
        {
            using (var stream = new MemoryStream(Encoding.ASCII.GetBytes("abc")))
            {
                // The digest is expected as 40 upper-case hex characters with no separators.
                Assert.Equal("A9993E364706816ABA3E25717850C26C9CD0D89D", Helpers.CalculateSHA1(stream));
            }
        }

        [Fact]
        public void RibbonIconIsSquaredTo32AndASquareImageIsKept()
        {
            var resized = Helpers.ResizeImageToRibbonIcon(new Bitmap(64, 32));
            Assert.Equal(new Size(32, 32), resized.Size);
            // The indexed bitmap matters because GDI+ cannot create a Graphics on an indexed
            // format, so the helper must not draw into the source's format.
            var fromPalette = Helpers.ResizeImageToRibbonIcon(new Bitmap(64, 32, PixelFormat.Format8bppIndexed));
            Assert.Equal(new Size(32, 32), fromPalette.Size);

            var square = new Bitmap(48, 48);
            // A square image comes back as the same object, not a copy, even at 48 rather than 32
            // pixels.
            Assert.Same(square, Helpers.ResizeImageToRibbonIcon(square));
        }
    }
}
