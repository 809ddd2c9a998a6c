/*
 * Pins PhoneNumberFormatter's three conversions. ToDialString removes separators, keeps digits, *
 * and #, turns + into 00, and returns null with a message for letters or a blank field. ToKey
 * brings the national, +33 and 0033 forms of a French number to one national key, and gives an
 * empty key for null or for text without digits. Format pairs the digits of French numbers and
 * only trims other numbers.
 */
using TelephoneSip.Core;

namespace TelephoneSip.Tests;

public class PhoneNumberFormatterTests
{
    [Fact]
    public void Dial_string_keeps_digits_star_and_hash_and_turns_plus_into_00()
    {
        // Spaces, parentheses, dashes and dots are dropped and + becomes 00: " +41 (22) 123-45.67
        // " gives 0041221234567.
        Assert.Equal("0041221234567", PhoneNumberFormatter.ToDialString(" +41 (22) 123-45.67 ", out var error));
        Assert.Null(error);
        Assert.Equal("*21#", PhoneNumberFormatter.ToDialString("*21#", out _));
    }

    [Fact]
    public void Dial_string_refuses_letters_and_an_empty_field_with_a_message()
    {
        Assert.Null(PhoneNumberFormatter.ToDialString("06 12 AB", out var letters));
        Assert.Contains("chiffres", letters);
        Assert.Null(PhoneNumberFormatter.ToDialString("  ", out var empty));
        Assert.False(string.IsNullOrEmpty(empty));
        // The two refusals must carry different messages.
        Assert.NotEqual(letters, empty);
    }

    [Fact]
    public void One_key_for_the_national_and_international_forms_and_none_without_digits()
    {
        Assert.Equal("0612345678", PhoneNumberFormatter.ToKey("06 12 34 56 78"));
        Assert.Equal("0612345678", PhoneNumberFormatter.ToKey("+33 6 12 34 56 78"));
        Assert.Equal("0612345678", PhoneNumberFormatter.ToKey("0033612345678"));
        Assert.Equal("", PhoneNumberFormatter.ToKey("anonymous"));
        Assert.Equal("", PhoneNumberFormatter.ToKey(null));
    }

    [Fact]
    public void Display_form_pairs_french_numbers_and_leaves_others_as_given()
    {
        Assert.Equal("06 12 34 56 78", PhoneNumberFormatter.Format("0612345678"));
        Assert.Equal("+33 6 12 34 56 78", PhoneNumberFormatter.Format("+33612345678"));
        // A non-French international number keeps its own grouping; only the outer spaces go.
        Assert.Equal("+41 22 123 45 67", PhoneNumberFormatter.Format(" +41 22 123 45 67 "));
        Assert.Equal("", PhoneNumberFormatter.Format(null));
    }
}
