/*
 * Tests registration and licence checks without any valid code. Wrong or derived registration
 * codes must be refused and leave the registration settings untouched. An expired trial must stop
 * indication while the process stays up. Crypto.ValidateLicense must reject malformed and unsigned
 * licences. Program-level checks go through App or through a separate ProgramRun process whose
 * settings fragment sets the trial start date.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

using LayoutIndicator.App_Code.Helpers;
using LayoutIndicator.Forms;
using LayoutIndicator.Properties;

namespace LayoutIndicator.Tests
{
    /// <summary>
    /// The trial and the registration, tested behind the check: no test makes a valid code.
    /// </summary>
    [Collection("Program")]
    public class TrialTests
    {
        [Fact]
        public void WrongCode_IsRefused_AndTheProgramStaysATrial()
        {
            App.Start();
            Assert.False(App.Run(() => Crypto.registerApplication("user@example.com", "0000-0000-0000-0000-0000")));
            Assert.False(App.Run(() => Crypto.registerApplication("", "")));
            // The mail's code as the program derives it (what an export writes) registers nothing.
            Assert.False(App.Run(() => Crypto.registerApplication("user@example.com", Crypto.makeRegistrationCodeByMail("user@example.com"))));
            // A refused code must leave isRegister off and ownerMail empty, and a fresh start must
            // not yet be past the trial.
            Assert.False(Settings.Default.isRegister);
            Assert.Equal("", Settings.Default.ownerMail);
            Assert.False(App.Run(() => MainForm.IsTrialExpired()));
        }

        [Fact]
        public void ExpiredTrial_StopsIndication()
        {
            // A start date 31 days back, in the sortable "s" format, is what makes this trial
            // expired.
            string startDate = DateTime.Now.AddDays(-31).ToString("s");
            using (var run = new ProgramRun($"<isWriteLog>True</isWriteLog><isFistRun>False</isFistRun><startDate>{startDate}</startDate>"))
            using (Process program = run.Start())
            {
                try
                {
                    Thread.Sleep(6000);
                    Assert.False(program.HasExited);
                    string log = run.Read(Path.Combine("logs", DateTime.Today.ToString("yyyy-MM-dd") + ".log"));
                    Assert.Contains("Пробный период закончился", log);
                    // The log must hold the line saying the trial has ended, but neither the
                    // keyboard-hook line nor changeSystrayIconColor. This shows that the hook and
                    // the tray icon colouring never started while the process stayed up.
                    Assert.DoesNotContain("Клавиатурный хук", log);
                    Assert.DoesNotContain("changeSystrayIconColor", log);
                }
                finally
                {
                    if (!program.HasExited)
                        program.Kill();
                }
            }
        }

        /// <summary>
        /// Each input breaks the format in its own way: surrounding spaces, only two dot-separated
        /// parts, and an LI1 prefix. Every one must give an error text, no licence and no valid
        /// signature.
        /// </summary>
        [Theory]
        [InlineData(" LI2.LICENSE_PAYLOAD_PLACEHOLDER.LICENSE_SIGNATURE_PLACEHOLDER ")]
        [InlineData("LI2.eyJlbWFpbCI6ImFAZXhhbXBsZS5jb20ifQ")]
        [InlineData("LI1.eyJ9.c2ln")]
        public void MalformedLicence_GivesAnError_AndNoValidSignature(string licence)
        {
            Crypto.LicenseValidationResult result = Crypto.ValidateLicense(licence);
            Assert.False(result.IsSignatureValid);
            Assert.False(result.IsValidForRelease);
            Assert.Null(result.License);
            Assert.False(string.IsNullOrEmpty(result.Error));
        }

        [Fact]
        public void ReadableLicence_IsStillRefused_ForWantOfThePublicKey()
        {
            // The payload is base64url, which is standard Base64 with the = padding removed, +
            // turned into - and / turned into _.
            string payload = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
                "{\"email\":\"a@example.com\",\"product\":\"p\",\"licenseVersion\":2,\"purchaseDate\":\"2026-01-01\",\"updatesUntil\":\"2027-01-01\"}"))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            Crypto.LicenseValidationResult result = Crypto.ValidateLicense("LI2." + payload + ".c2lnbmF0dXJl");
            // The payload is parsed and its fields returned even though the signature fails, so
            // License is set while both validity flags stay false.
            Assert.Equal("a@example.com", result.License.Email);
            Assert.Equal(new DateTime(2027, 1, 1), result.License.UpdatesUntil);
            Assert.False(result.IsSignatureValid);
            Assert.False(result.IsValidForRelease);
        }
    }
}
