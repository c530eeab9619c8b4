/*
 * Parses four arguments (URI, session key, generation, WIDTHxHEIGHT) and builds a session whose
 * channels get their transports from a factory that makes a new WebSocket transport to the URI on
 * each call. It connects the session with a one-second probe timeout and a console prompt for
 * seizing a busy console. It then reads command lines from standard input until "quit", end of
 * input or the session ending, and hands each line to Run. The exit code is 2 for bad arguments, 1
 * when connecting fails, and 0 otherwise.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

using ZalnoRel.ILo.Transport;

namespace ZalnoRel.ILo;

internal static class Program
{
    private const string Usage = "usage: ZalnoRel.ILo <uri> <session-key> <4|5|6> <width>x<height>";
    private const string CommandsLine = "commands: type TEXT | down U... | up U... (hex HID usages) | mouse X Y [BUTTONS [WHEEL]] | release | quit";

    private static async Task<int> Main(string[] args)
    {
        // The split runs only when there are exactly four arguments; otherwise the empty array
        // makes size.Length != 2 fail. "1920x1080" gives two parts, but "1920x1080x2" gives three
        // and leads to the usage text.
        var size = args.Length == 4 ? args[3].Split('x') : Array.Empty<string>();
        if (args.Length != 4
            || !Uri.TryCreate(args[0], UriKind.Absolute, out var uri)
            || !TryGeneration(args[2], out var generation)
            || size.Length != 2
            || !int.TryParse(size[0], out var width)
            || !int.TryParse(size[1], out var height))
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }

        // Because of await using, the session is disposed on every return below, the failure
        // returns included, so queued input is flushed and the channels are closed each time.
        await using var session = new ILoSession(args[1], () => new WebSocketTransport(uri), Console.Error.WriteLine, width, height);
        try
        {
            // A false result is a refused handshake, which the session has already logged;
            // transport errors arrive as exceptions and are reported by the catch.
            if (!await session.ConnectAsync(generation, TimeSpan.FromSeconds(1), AskToSeize, CancellationToken.None).ConfigureAwait(false))
            {
                return 1;
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"connect failed: {ex.Message}");
            return 1;
        }

        Console.Error.WriteLine("connected; " + CommandsLine);
        while (true)
        {
            // Console.In reads block, so the read runs aside and a session that ends stops the wait.
            var read = Task.Run(Console.In.ReadLine);
            // If Ended completes first, the loop stops at once without waiting for the pending
            // read.
            if (await Task.WhenAny(read, session.Ended).ConfigureAwait(false) != read)
            {
                Console.Error.WriteLine("session ended");
                break;
            }

            var line = await read.ConfigureAwait(false);
            // Null is the end of standard input, for example when a piped file runs out, and ends
            // the session like "quit".
            if (line == null || line == "quit")
            {
                break;
            }

            if (!Run(session, line))
            {
                Console.Error.WriteLine(CommandsLine);
            }
        }

        return 0;
    }

    private static bool TryGeneration(string text, out ILoGeneration generation)
    {
        // Any text other than "4" or "5" yields V6 here, but only "4", "5" and "6" return true, so
        // "7" still fails the argument check.
        generation = text switch
        {
            "4" => ILoGeneration.V4OrEarlier,
            "5" => ILoGeneration.V5OrLater,
            _ => ILoGeneration.V6
        };
        return text is "4" or "5" or "6";
    }

    /// <summary>
    /// Reads the answer on the calling thread and ignores the token. Only "y" or "Y" after trimming
    /// counts as yes; an empty line or end of input counts as no, matching the [y/N] default.
    /// </summary>
    private static Task<bool> AskToSeize(CancellationToken cancellationToken)
    {
        Console.Error.Write("console in use: seize it? [y/N] ");
        return Task.FromResult(string.Equals(Console.In.ReadLine()?.Trim(), "y", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Runs one command line; false when it is unknown or a number in it is bad.</summary>
    private static bool Run(ILoSession session, string line)
    {
        // A blank line gives the verb "", which matches no command and returns false.
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var verb = words.Length > 0 ? words[0] : "";
        // The raw line is tested so that the text keeps its own spaces: exactly five characters
        // are cut, so "type  hi" types " hi". A bare "type" has no trailing space and is unknown.
        if (line.StartsWith("type ", StringComparison.Ordinal))
        {
            var skipped = session.Type(line.Substring(5));
            if (skipped.Length > 0)
            {
                Console.Error.WriteLine($"skipped, no key: {skipped}");
            }

            return true;
        }

        if ((verb == "down" || verb == "up") && words.Length > 1)
        {
            // Every usage is parsed as hex before any is sent, so one bad word sends nothing. For
            // example, "down E1 04" presses 0xE1 and then 0x04.
            var usages = new byte[words.Length - 1];
            for (int i = 0; i < usages.Length; i++)
            {
                if (!byte.TryParse(words[i + 1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out usages[i]))
                {
                    return false;
                }
            }

            // Each usage is sent as its own call, so one report goes out per usage.
            Action<byte> key = verb == "down" ? session.KeyDown : session.KeyUp;
            foreach (var usage in usages)
            {
                key(usage);
            }

            return true;
        }

        // X and Y are required; buttons and wheel are optional and parsed as decimal, unlike the
        // hex usages. A buttons value above 255 fails byte.TryParse.
        if (verb == "mouse" && words.Length is >= 3 and <= 5)
        {
            byte buttons = 0;
            int wheel = 0;
            if (!int.TryParse(words[1], out var x)
                || !int.TryParse(words[2], out var y)
                || (words.Length > 3 && !byte.TryParse(words[3], out buttons))
                || (words.Length > 4 && !int.TryParse(words[4], out wheel)))
            {
                return false;
            }

            session.Mouse(x, y, buttons, wheel);
            return true;
        }

        // The whole line is compared, so "release" with trailing text is unknown.
        if (line == "release")
        {
            session.ReleaseAll();
            return true;
        }

        return false;
    }
}
