/*
 * Rebuilds the PIN and passphrase rule sets from the validator pieces and checks accepted and
 * rejected inputs. Each failed rule adds a message that the tests match by substring. A successful
 * check empties the caller's message list.
 */
using System;
using System.Collections.Generic;
using Common;
using Xunit;

namespace BelvaZo.Tests
{
    public class ValidatorTests
    {
        // PIN rules as MainWindow builds them for a TPM device without enhanced PINs
        private static PasswordValidator PinRules(int min)
        {
            // The upper bound is at least 20 and never below min, so min 6 gives 6..20 and min 25
            // gives 25..25.
            return new PasswordValidator(new LengthValidator(min, Math.Max(min, 20)), new SequenceValidator(3), new NumericValidator());
        }

        // Passphrase rules as MainWindow builds them when complex passwords are required
        private static PasswordValidator ComplexPassphraseRules(int min, string account, string fullName)
        {
            // Passes when at least 3 of the 4 added class checks hold.
            NofMValidator complexity = new NofMValidator(3);
            complexity.Add(new UpperCaseValidator(1, 0));
            complexity.Add(new LowerCaseValidator(1, 0));
            complexity.Add(new DigitValidator(1, 0));
            complexity.Add(new NonAlphaNumValidator(1, 0));
            // Length is checked from min up to 256, next to complexity and the account-name check.
            return new PasswordValidator(new LengthValidator(min, 256), complexity, new AccountNameValidator(account, fullName));
        }

        [Fact]
        public void GoodPinPassesAndClearsOldMessages()
        {
            var messages = new List<string> { "stale" };

            // The list held "stale" beforehand, so emptiness shows isValid clears earlier
            // messages.
            Assert.True(PinRules(6).isValid("285714", messages));
            Assert.Empty(messages);
        }

        [Theory]
        [InlineData("2857", "at least 6 character(s)")]
        [InlineData("851234", "more than 3 chars in a sequence")]
        [InlineData("28571a", "must be numeric")]
        public void BadPinFailsWithItsMessage(string pin, string expected)
        {
            var messages = new List<string>();

            Assert.False(PinRules(6).isValid(pin, messages));
            Assert.Contains(messages, m => m.Contains(expected));
        }

        [Theory]
        [InlineData("tester", "Bluesky42x", true, null)]
        [InlineData("tester", "bluesky42x", false, "at least 3 of the following")]
        [InlineData("tester", "Tester-Blue42", false, "cannot contain your account name")]
        [InlineData(null, "Bluesky42x", true, null)]
        public void ComplexPassphraseNeedsThreeClassesAndNoAccountName(string account, string passphrase, bool valid, string expected)
        {
            var messages = new List<string>();

            Assert.Equal(valid, ComplexPassphraseRules(8, account, "CORP/tester").isValid(passphrase, messages));
            if (expected != null)
            {
                Assert.Contains(messages, m => m.Contains(expected));
            }
        }
    }
}
