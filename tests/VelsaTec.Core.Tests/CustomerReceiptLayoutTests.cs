/*
 * Checks CustomerReceiptLayout with a measure where each character is one unit wide, so widths and
 * positions can be read as character counts.
 */
using VelsaTec.Core;

namespace VelsaTec.Core.Tests;

public sealed class CustomerReceiptLayoutTests
{
    const float Mm = CustomerReceiptLayout.Mm;
    /// <summary>
    /// Ignores the other two arguments, so size and bold never change a width.
    /// </summary>
    static readonly Func<string, float, bool, float> OneUnitAChar = (text, _, _) => text.Length;
    static ReceiptLayout Build(float width, params PrintCommand[] commands) => CustomerReceiptLayout.Build(new PrintDocument(1, [.. commands]), width, OneUnitAChar);

    [Fact]
    public void Text_wraps_at_the_width_and_cuts_a_longer_word()
    {
        // Width 7: "aaa bbb" fits exactly, "ccc" cannot share a line with the 10-unit word, and
        // that word is cut into 7 + 3.
        var layout = Build(7, new PrintCommand("text", "aaa bbb ccc abcdefghij"));
        Assert.Equal(["aaa bbb", "ccc", "abcdefg", "hij"], layout.Lines.Select(l => l.Text));
    }

    [Fact]
    public void A_row_keeps_the_right_text_beside_the_left_only_when_the_left_keeps_40_percent()
    {
        // Width 30 with a 2-unit right text: the left column gets 30 - 3 - 2·Mm, wraps its two
        // words onto two lines, and the right text sits at x 27 on the first line.
        var beside = Build(30, new PrintCommand("row", Left: "aaaaaaaaaa bbbbbbbbbb", Right: "12")).Lines;
        Assert.Equal(["aaaaaaaaaa", "12", "bbbbbbbbbb"], beside.Select(l => l.Text));
        Assert.Equal(beside[0].Y, beside[1].Y);
        Assert.Equal((30 - 3 - 2 * Mm, 30 - 3), (beside[0].Width, beside[1].X));
        Assert.True(beside[2].Y > beside[0].Y);

        // When the right text is too wide, both parts take the full width 0 to 20 on separate
        // lines, the right one aligned right.
        var stacked = Build(20, new PrintCommand("row", Left: "Producto", Right: "1234567890")).Lines;
        Assert.Equal([("Producto", "left"), ("1234567890", "right")], stacked.Select(l => (l.Text, l.Align)));
        Assert.All(stacked, l => Assert.Equal((0f, 20f), (l.X, l.Width)));
        Assert.True(stacked[1].Y > stacked[0].Y);
    }

    [Fact]
    public void A_separator_takes_its_space_and_a_blank_adds_nothing()
    {
        PrintCommand text = new("text", "a"), blank = new("blank"), separator = new("separator");
        var plain = Build(20, text, text);
        Assert.Equal(plain, Build(20, text, blank, text), new LayoutComparer());
        var separated = Build(20, text, separator, text);
        Assert.Equal("separator", separated.Lines[1].Align);
        // The separator shifts the following line and the total height by 4·Mm, compared to 3
        // decimal places.
        Assert.Equal(4f * Mm, separated.Lines[2].Y - plain.Lines[1].Y, 3);
        Assert.Equal(4f * Mm, separated.Height - plain.Height, 3);
    }

    sealed class LayoutComparer : IEqualityComparer<ReceiptLayout>
    {
        /// <summary>
        /// Compares height and the lines element by element; the constant hash sends every pair on
        /// to Equals.
        /// </summary>
        public bool Equals(ReceiptLayout? a, ReceiptLayout? b) => a!.Height == b!.Height && a.Lines.SequenceEqual(b.Lines);
        public int GetHashCode(ReceiptLayout l) => 0;
    }
}
