/*
 * Round-trips a demo code. Crypt takes a comma-separated id list and a two-digit-year/month/day
 * text, and Decrypt must give back the same ids and date. A bad code must give false.
 */
using Demo_PSW;
using System;
using Xunit;

namespace Norviren.net.Installer.Tests
{
    public class DemoCodeTests
    {
        [Fact]
        public void DecryptGivesBackTheFeaturesAndTheDate()
        {
            string code = DemoGenerator.Crypt("12,3,4", "26/12/31");

            Assert.True(DemoGenerator.Decrypt(code, out int[] features, out DateTime date));
            Assert.Equal(new[] { 12, 3, 4 }, features);
            Assert.Equal(new DateTime(2026, 12, 31), date);
        }

        [Fact]
        public void MalformedCodeIsRefused()
        {
            Assert.False(DemoGenerator.Decrypt("1234567", out _, out _));
        }
    }
}
