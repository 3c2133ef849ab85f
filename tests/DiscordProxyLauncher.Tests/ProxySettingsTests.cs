using System;
using Xunit;

namespace DiscordProxyLauncher.Tests
{
    public class ProxySettingsTests
    {
        /// <summary>
        /// Each row breaks one field, and the expected message names that field. Null means
        /// Validate accepts the settings. Port 65535 passes while 0 and 65536 fail, and an empty
        /// DiscordPath passes.
        /// </summary>
        [Theory]
        [InlineData("proxy.example", 1080, "u", "p", "", null)]
        [InlineData("127.0.0.1", 65535, "u", "p", "/opt/discord/Discord.exe", null)]
        [InlineData(" ", 1080, "u", "p", "", "آدرس سرور پراکسی معتبر نیست.")]
        [InlineData("bad host!", 1080, "u", "p", "", "آدرس سرور پراکسی معتبر نیست.")]
        [InlineData("proxy.example", 0, "u", "p", "", "پورت پراکسی باید بین 1 و 65535 باشد.")]
        [InlineData("proxy.example", 65536, "u", "p", "", "پورت پراکسی باید بین 1 و 65535 باشد.")]
        [InlineData("proxy.example", 1080, "", "p", "", "نام کاربری باید بین 1 و 255 بایت باشد.")]
        [InlineData("proxy.example", 1080, "u", "", "", "رمز عبور باید بین 1 و 255 بایت باشد.")]
        [InlineData("proxy.example", 1080, "u", "p", "/opt/discord/Update.exe", "فایل انتخاب‌شده باید Discord.exe باشد.")]
        public void ValidateNamesEachBadField(string host, int port, string user, string password, string path, string message)
        {
            var settings = new ProxySettings { UpstreamHost = host, UpstreamPort = port, Username = user, Password = password, DiscordPath = path };

            Exception error = Record.Exception(() => settings.Validate());

            // Messages are compared instead of exception types, so a row fails if another field's
            // check fires first.
            Assert.Equal(message, error == null ? null : error.Message);
        }

        /// <summary>
        /// 127 two-byte letters make 254 bytes, within the 255-byte limit; 128 make 256, one byte
        /// over.
        /// </summary>
        [Theory]
        [InlineData(127, true)]
        [InlineData(128, false)]
        public void CredentialLimitCountsUtf8Bytes(int persianLetters, bool valid)
        {
            // Each of these letters takes two bytes in the one-byte-length SOCKS5 field.
            var settings = new ProxySettings { UpstreamHost = "proxy.example", UpstreamPort = 1080, Username = "u", Password = new string('ب', persianLetters) };

            Assert.Equal(valid, Record.Exception(() => settings.Validate()) == null);
        }
    }
}
