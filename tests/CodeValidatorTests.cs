/*
 * Checks the validator's refusal codes, the trial reckoning kept in the registry and the lite
 * product codes. Each ValidateCode case feeds ASCII bytes through the B and Validate helpers and
 * compares only ReturnCode. The trial test clears its own registry key first, so the first
 * DemoDate call finds no start recorded.
 */
using System;
using System.Text;
using CodeValidator;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class CodeValidatorTests
    {
        static byte[] B(string s) => Encoding.ASCII.GetBytes(s);

        static int Validate(string domain, string server, string code) =>
            Validator.ValidateCode(B(domain), B(server), B(code)).ReturnCode;

        [Fact]
        public void ValidateCodeRefusals()
        {
            // Twenty-nine zeros otherwise reach the check-sum refusal 2, so the 5 and 6 here show
            // that an empty domain or server is refused by its own code first.
            string zeros = new string('0', 29);
            Assert.Equal(5, Validate("", "server", zeros));
            Assert.Equal(6, Validate("domain", "", zeros));
            // A code shorter than 29 characters gets 4.
            Assert.Equal(4, Validate("domain", "server", "0000"));
            Assert.Equal(1, Validate("domain", "server", new string('0', 26) + "001"));
            // The check characters hold the sum of the first 26; all zeros sum to "000".
            Assert.Equal(2, Validate("domain", "server", zeros));
            // A twentieth character that is no hex digit is skipped by the sum but breaks the parse.
            Assert.Equal(3, Validate("domain", "server", new string('0', 19) + "G" + new string('0', 9)));
        }

        [Fact]
        public void ValidateSerialCodeRefusals()
        {
            Assert.Null(Validator.ValidateSerialCode("ABC"));
            Assert.Null(Validator.ValidateSerialCode(new string('A', 32)));
        }

        [Fact]
        public void DemoDateCountsTheTrial()
        {
            const string sub = @"Software\AirCatchTests";
            const string root = @"HKEY_CURRENT_USER\" + sub;
            // Passing false lets the delete succeed when the key is absent, so every run starts
            // with no trial recorded.
            Registry.CurrentUser.DeleteSubKeyTree(sub, false);

            // With nothing stored, the call answers the full trial length of 30.
            Assert.Equal(30, Validator.DemoDate(1, root, "T", 30));

            // A start 31 days back is past a 30-day trial, so DemoDate answers 0 and GetDemoDate
            // gives that start plus 30 days.
            long start = DateTime.Now.AddDays(-31).Ticks;
            Registry.SetValue(root, "TValue1", (start + 37651).ToString());
            Assert.Equal(0, Validator.DemoDate(1, root, "T", 30));
            Assert.Equal(new DateTime(start).AddDays(30), Validator.GetDemoDate("TValue1", root, 30));
        }

        [Fact]
        public void LiteFunctionsKnowTheLiteCodes()
        {
            // Codes 120 and 121 are lite codes, each with its own data link types; any other code,
            // such as 5, gets false and a null list.
            Assert.True(LiteFunctions.isLiteCode(120));
            Assert.True(LiteFunctions.isLiteCode(121));
            Assert.False(LiteFunctions.isLiteCode(5));
            Assert.Equal(new[] { "Exchange", "SharePoint" }, LiteFunctions.returnDataLinkTypes(120));
            Assert.Equal(new[] { "SpeedyScan" }, LiteFunctions.returnDataLinkTypes(121));
            Assert.Null(LiteFunctions.returnDataLinkTypes(5));
        }
    }
}
