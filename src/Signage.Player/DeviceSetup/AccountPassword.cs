using System.Security.Cryptography;

namespace Signage.Player.DeviceSetup;

/// <summary>
/// Passwords for the dedicated Windows account: a generated one for a new account, and the
/// checks a typed one gets before the helper changes anything. Works on character arrays so
/// the caller can clear them.
/// </summary>
public static class AccountPassword
{
    /// <summary>The shortest password accepted for a new account.</summary>
    public const int MinimumLength = 8;

    /// <summary>Windows' limit on a local account password.</summary>
    public const int MaximumLength = 127;

    private const string Upper = "ABCDEFGHJKLMNPQRSTUVWXYZ";
    private const string Lower = "abcdefghijkmnopqrstuvwxyz";
    private const string Digits = "23456789";
    private const string Symbols = "!#$%&()*+-.:=?@^_~";

    /// <summary>
    /// A random password of <paramref name="length"/> characters holding at least one upper-case
    /// letter, lower-case letter, digit and symbol, so it meets Windows' complexity rule.
    /// </summary>
    public static string Generate(int length)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(length, MinimumLength);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(length, MaximumLength);

        string[] sets = [Upper, Lower, Digits, Symbols];
        var all = string.Concat(sets);
        var chars = new char[length];
        // One from each set first, the rest from all of them, then a shuffle so the guaranteed
        // characters are not always in front.
        for (var i = 0; i < length; i++)
        {
            var set = i < sets.Length ? sets[i] : all;
            chars[i] = set[RandomNumberGenerator.GetInt32(set.Length)];
        }

        RandomNumberGenerator.Shuffle(chars.AsSpan());
        var password = new string(chars);
        Array.Clear(chars);
        return password;
    }

    /// <summary>
    /// Why <paramref name="password"/> cannot be given to a new account, one message per
    /// problem; empty when it can. Windows' complexity rule asks for three of the four kinds of
    /// character.
    /// </summary>
    public static IReadOnlyList<string> ValidateForNewAccount(char[] password)
    {
        ArgumentNullException.ThrowIfNull(password);
        var errors = new List<string>();
        if (password.Length == 0)
        {
            errors.Add("Enter a password for the new account.");
            return errors;
        }

        if (password.Length < MinimumLength)
        {
            errors.Add($"The password needs at least {MinimumLength} characters.");
        }

        if (password.Length > MaximumLength)
        {
            errors.Add($"The password can be at most {MaximumLength} characters.");
        }

        var kinds = (password.Any(char.IsUpper) ? 1 : 0)
            + (password.Any(char.IsLower) ? 1 : 0)
            + (password.Any(char.IsDigit) ? 1 : 0)
            + (password.Any(c => !char.IsLetterOrDigit(c)) ? 1 : 0);
        if (kinds < 3)
        {
            errors.Add("The password needs three of these: an upper-case letter, a lower-case letter, a digit, a symbol.");
        }

        return errors;
    }

    /// <summary>
    /// Why <paramref name="password"/> cannot be the existing account's password; empty when it
    /// can. Only Windows knows the real one, so this checks that one was typed at all.
    /// </summary>
    public static IReadOnlyList<string> ValidateForExistingAccount(char[] password)
    {
        ArgumentNullException.ThrowIfNull(password);
        return password.Length == 0
            ? ["Type the account's Windows password. Automatic sign-in needs it."]
            : [];
    }
}
