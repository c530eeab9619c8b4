/*
 * Translates one ASCII character into a USB HID keyboard usage and a flag for whether Shift must
 * be held, so a caller can type text one key press at a time. It is a single switch. Letters and
 * digits are computed from ranges. Space, Enter and Tab have fixed usages. Each punctuation mark
 * shares a usage with its unshifted partner and differs only in the shift flag.
 */
namespace ZalnoRel.ILo.Input;

/// <summary>
/// Maps ASCII to USB HID usages, including the shifted-symbol set ("$\" etc.).
/// One character = one key.
/// </summary>
internal static class AsciiHidMap
{
    /// <returns>false for characters with no HID mapping (the caller decides: skip, error, or fail the sequence).</returns>
    public static bool TryMap(char c, out byte usage, out bool shift)
    {
        // Shift starts off, so only the uppercase and shifted-symbol cases need to set it.
        shift = false;

        switch (c)
        {
            case >= 'a' and <= 'z':
            {
                // Letters occupy consecutive usages from 0x04, so 'c' gives 0x04 + 2 = 0x06.
                usage = (byte)(0x04 + (c - 'a'));
                return true;
            }

            case >= 'A' and <= 'Z':
            {
                // Uppercase reuses the lowercase usage and sets shift, so 'C' is 0x06 with Shift
                // held.
                usage = (byte)(0x04 + (c - 'A'));
                shift = true;
                return true;
            }

            case >= '1' and <= '9':
            {
                // Digits 1 to 9 are consecutive from 0x1E, e.g. '5' gives 0x1E + 4 = 0x22. '0'
                // comes after them at 0x27, not before '1', so it has its own case.
                usage = (byte)(0x1E + (c - '1'));
                return true;
            }

            case '0':
            {
                usage = 0x27;
                return true;
            }

            case ' ':
            {
                usage = 0x2C;
                return true;
            }

            case '\n':
            // Both line-ending characters map to the same usage, so a CRLF pair types two Enter
            // presses.
            case '\r':
            {
                usage = 0x28;
                return true;
            }

            case '\t':
            {
                usage = 0x2B;
                return true;
            }

            // Shifted symbols
            case '!': { usage = 0x1E; shift = true; return true; }
            case '@': { usage = 0x1F; shift = true; return true; }
            case '#': { usage = 0x20; shift = true; return true; }
            // The symbols from '!' to ')' reuse the usages of '1' to '0' with Shift, so '$' is
            // 0x21, the usage of '4'.
            case '$': { usage = 0x21; shift = true; return true; }
            case '%': { usage = 0x22; shift = true; return true; }
            case '^': { usage = 0x23; shift = true; return true; }
            case '&': { usage = 0x24; shift = true; return true; }
            case '*': { usage = 0x25; shift = true; return true; }
            case '(': { usage = 0x26; shift = true; return true; }
            case ')': { usage = 0x27; shift = true; return true; }
            // Each remaining pair shares one usage, with the unshifted form first. For example,
            // '-' and '_' are both 0x2D.
            case '-': { usage = 0x2D; shift = false; return true; }
            case '_': { usage = 0x2D; shift = true; return true; }
            case '=': { usage = 0x2E; shift = false; return true; }
            case '+': { usage = 0x2E; shift = true; return true; }
            case '[': { usage = 0x2F; shift = false; return true; }
            case '{': { usage = 0x2F; shift = true; return true; }
            case ']': { usage = 0x30; shift = false; return true; }
            case '}': { usage = 0x30; shift = true; return true; }
            case '\\': { usage = 0x31; shift = false; return true; }
            case '|': { usage = 0x31; shift = true; return true; }
            case ';': { usage = 0x33; shift = false; return true; }
            case ':': { usage = 0x33; shift = true; return true; }
            case '\'': { usage = 0x34; shift = false; return true; }
            case '"': { usage = 0x34; shift = true; return true; }
            case '`': { usage = 0x35; shift = false; return true; }
            case '~': { usage = 0x35; shift = true; return true; }
            case ',': { usage = 0x36; shift = false; return true; }
            case '<': { usage = 0x36; shift = true; return true; }
            case '.': { usage = 0x37; shift = false; return true; }
            case '>': { usage = 0x37; shift = true; return true; }
            case '/': { usage = 0x38; shift = false; return true; }
            case '?': { usage = 0x38; shift = true; return true; }
        }

        // Any other character, including other control characters and non-ASCII input, returns
        // false with usage 0 and shift false.
        usage = 0;
        return false;
    }
}
