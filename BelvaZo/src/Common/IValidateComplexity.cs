/*
 * Checks a passphrase or PIN against rules that can be combined: each IValidator inspects the
 * string, appends readable messages to a shared error list and returns whether its rule holds. The
 * rules cover digits only, length bounds, runs of evenly stepped characters, the count of one
 * character class, and containing the account or user name. NofMValidator passes when enough of
 * its child rules pass, and PasswordValidator clears the list, runs every rule without stopping at
 * the first failure and reports whether all passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common
{
    public interface IValidator
    {
        bool isValid(String pwd, List<String> errs);
    }

    public class NumericValidator : IValidator
    {
        public bool isValid(String pwd, List<String> errs)
        {
            // Stops at the first non-digit and adds a single message; an empty string passes, and
            // Char.IsDigit also accepts non-ASCII decimal digits.
            foreach (char c in pwd)
            {
                if (!Char.IsDigit(c))
                {
                    errs.Add("Passphrase/PIN must be numeric");
                    return false;
                }
            }
            return true;
        }
    }

    public class LengthValidator : IValidator
    {
        protected int minLength;
        protected int maxLength;

        public LengthValidator(int minLen = 6, int maxLen = 48)
        {
            minLength = minLen;
            maxLength = maxLen;
        }

        public virtual bool isValid(String pwd, List<String> errs)
        {
            bool ret = true;

            // Both bounds are inclusive: with the defaults, lengths 6 and 48 pass while 5 and 49
            // each add one message.
            if (pwd.Length < minLength)
            {
                errs.Add(String.Format("Passphrase/PIN must be at least {0} character(s)", minLength));
                ret = false;
            }

            if (pwd.Length > maxLength)
            {
                errs.Add(String.Format("Passphrase/PIN must be at most {0} character(s)", maxLength));
                ret = false;
            }
            return ret;
        }
    }

    public class SequenceValidator : IValidator
    {
        protected int numSequentialCharsAllowed;

        public SequenceValidator(int charsInSequence = 2)
        {
            // Any two characters form a run with some step, so a limit below 2 would reject almost
            // every input.
            if (charsInSequence < 2)
            {
                throw new System.ArgumentException("Minimum sequence allowed must be >= 2");
            }
            numSequentialCharsAllowed = charsInSequence;
        }

        public virtual bool isValid(String pwd, List<string> errs)
        {
            // Each start position that still leaves room for N+1 characters is tried, where N is
            // numSequentialCharsAllowed; strings of length N or shorter skip the loop and pass.
            // With N=2, "xabc" has length 4, so pos runs 0..1, and at pos=1 "abc" has step 1 and
            // reaches 3 characters, which fails.
            for (int pos=0; pos < pwd.Length-numSequentialCharsAllowed; pos++)
            {
                // The step is the difference of character codes, so 0 catches repeats such as
                // "aaa" and a negative step catches descending runs such as "cba".
                int step = pwd[pos + 1] - pwd[pos];
                int numChars = 2;
                // The inner loop looks at most N+1 characters from pos, which is enough to detect
                // a run one longer than allowed.
                int end = Math.Min(pwd.Length, pos + numSequentialCharsAllowed + 1);
                for (int x = pos + 2; x < end; x++)
                {
                    if (pwd[x - 1] + step != pwd[x])
                    {
                        break;
                    }
                    if (++numChars > numSequentialCharsAllowed)
                    {
                        errs.Add(String.Format("Passphrase/PIN must not contain more than {0} chars in a sequence", numSequentialCharsAllowed));
                        return false;
                    }
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Reuses the LengthValidator bounds as limits on how many characters fall in the class, not on
    /// total length; a maxLength of 0 or less turns off the upper limit.
    /// </summary>
    public class CharacterClassValidator : LengthValidator
    {
        private String charClassName;

        public CharacterClassValidator(String clsName, int minLen = 6, int maxLen = 48) : base(minLen, maxLen)
        {
            charClassName = clsName;
        }

        public override bool isValid(String pwd, List<String> errs)
        {
            int numCharsInClass = charsInClass(pwd);
            bool ret = true;

            if (numCharsInClass < minLength)
            {
                errs.Add(String.Format("Passphrase/PIN must contain at least {0} {1} character(s)", minLength, charClassName));
                ret = false;
            }
            if (maxLength > 0 && numCharsInClass > maxLength)
            {
                errs.Add(String.Format("Passphrase/PIN must contain at most {0} {1} character(s)", maxLength, charClassName));
                ret = false;
            }
            return ret;
        }

        private int charsInClass(String pwd)
        {
            int count = 0;
            foreach (char c in pwd)
            {
                if (includeChar(c))
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// The base class counts every character, so on its own it checks length with an optional
        /// maximum.
        /// </summary>
        protected virtual bool includeChar(char ch)
        {
            return true;
        }
    }

    public class UpperCaseValidator : CharacterClassValidator
    {
        /// <summary>
        /// maxLength defaults to 0, so new UpperCaseValidator(1) only requires at least one
        /// upper-case letter; the other class validators follow the same pattern.
        /// </summary>
        public UpperCaseValidator(int minLength, int maxLength = 0) : base("upper-case", minLength, maxLength) { }

        protected override bool includeChar(char ch)
        {
            return Char.IsUpper(ch);
        }
    }

    public class LowerCaseValidator : CharacterClassValidator
    {
        public LowerCaseValidator(int minLength, int maxLength = 0) : base("lower-case", minLength, maxLength) { }

        protected override bool includeChar(char ch)
        {
            return Char.IsLower(ch);
        }
    }

    public class DigitValidator : CharacterClassValidator
    {
        public DigitValidator(int minLength, int maxLength = 0) : base("digit", minLength, maxLength) { }

        protected override bool includeChar(char ch)
        {
            return Char.IsDigit(ch);
        }
    }

    public class NonAlphaNumValidator : CharacterClassValidator
    {
        public NonAlphaNumValidator(int minLength, int maxLength = 0) : base("non-alphanumeric", minLength, maxLength) { }

        protected override bool includeChar(char ch)
        {
            // Counts spaces, punctuation and symbols, anything that is neither a letter nor a
            // digit.
            return Char.IsLetterOrDigit(ch) == false;
        }
    }

    public class NofMValidator : IValidator
    {
        /// <summary>
        /// Number of child rules that must pass; the default 0 makes isValid always return true.
        /// </summary>
        protected int complexity;
        private List<IValidator> validators = new List<IValidator>();

        public NofMValidator(int passwordComplexity = 0)
        {
            complexity = passwordComplexity;
        }

        /// <summary>
        /// Returns this so that several validators can be added in one chained expression.
        /// </summary>
        public NofMValidator Add(IValidator v)
        {
            validators.Add(v);
            return this;
        }

        public virtual bool isValid(String pwd, List<String> errs)
        {
            int count = 0;
            // a missed class only counts as an error when too few classes are met
            List<String> classErrs = new List<String>();
            foreach (IValidator val in validators)
            {
                if (val.isValid(pwd, classErrs))
                {
                    count++;
                }
            }
            // With complexity 3 and four class validators each needing one character, "Abc123"
            // passes upper, lower and digit, so count is 3 and the non-alphanumeric message is
            // dropped; "abc123" passes only 2, so both missed-class messages plus the summary are
            // reported.
            if (count < complexity)
            {
                errs.AddRange(classErrs);
                errs.Add(String.Format("Passphrase/PIN must contain at least {0} of the following: ", complexity) +
                    "upper-case letters, lower-case letters, numbers, non-alphanumeric characters");
            }
            return count >= complexity;
        }

        private void Clear()
        {
            validators.Clear();
        }
    }

    public class AccountNameValidator : IValidator
    {
        private string[] names;
        private string accountName = "";

        /// <summary>
        /// account may be null, which disables the account check, but user must not be null because
        /// Split is called on it directly.
        /// </summary>
        public AccountNameValidator(String account, String user)
        {
            accountName = account?.ToLower();
            // Splits the user name on space, tab, '#', ',', '.', '-' and '_', lower-casing each
            // part so the later Contains tests ignore case.
            char[] splitters = " \t#,.-_".ToArray();
            names = user.Split(splitters);
            for (int i = 0; i < names.Length; i++)
            {
                names[i] = names[i].ToLower();
            }
        }

        public virtual bool isValid(String pwd, List<String> errs)
        {
            bool ret = true;
            // The password is lower-cased too, so "MyACCOUNT" matches the account name "account".
            pwd = pwd.ToLower();

            if (!String.IsNullOrEmpty(accountName) && pwd.Contains(accountName))
            {
                ret = false;
                errs.Add("Passphrase/PIN cannot contain your account name");
            }
            foreach (string name in names)
            {
                // Parts of two characters or fewer, including empty parts from adjacent
                // separators, are skipped; for user "Jo Smith-Lee" only "smith" and "lee" are
                // checked, so "jo2024x" passes while "xsmith1" fails. The loop stops after the
                // first match, so at most one message is added.
                if (name.Length > 2 && pwd.Contains(name))
                {
                    ret = false;
                    errs.Add("Passphrase/PIN cannot contain part of your username");
                    break;
                }
            }
            return ret;
        }
    }

    public class PasswordValidator
    {
        List<IValidator> validators = new List<IValidator>();

        public PasswordValidator(params IValidator[] validatorList)
        {
            validators.AddRange(validatorList);
        }

        public PasswordValidator Add(IValidator v)
        {
            validators.Add(v);
            return this;
        }

        public bool isValid(string pwd, List<string> errs)
        {
            bool ret = true;
            // Clearing first means the list holds only the messages from this call.
            errs.Clear();

            // Every validator runs even after a failure, so the caller sees all problems at once.
            foreach (IValidator v in validators)
            {
                if (!v.isValid(pwd, errs))
                {
                    ret = false;
                }
            }
            return ret;
        }

        public void Clear()
        {
            validators.Clear();
        }
    }
}
