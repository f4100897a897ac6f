// Stand-in for the Vintage Story dedicated server (not the game): starts the in-memory server on a data folder,
// loads the Trampled Paths mod as the game does, and runs typed commands, one a line, until "stop" or the end
// of input. The commands are listed in the README.
using System;
using System.Globalization;
using System.Linq;
using TrampledPaths;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Server;

// Splits each input line on spaces and hands it to Run: a line starting with a slash, or with a
// player name and then a slash, goes to the chat commands, and other words edit the world. Bad
// numbers, unknown names or wrong usage are printed as errors, and reading goes on.
var server = new InMemoryServer(args.Length > 0 ? args[0] : "data");
server.Start(typeof(TrampledPathsModSystem).Assembly);

string line;
while ((line = Console.ReadLine()?.Trim()) != null && line != "stop")
{
    if (line.Length == 0 || line.StartsWith('#')) continue;
    if (Console.IsInputRedirected) Console.WriteLine("> " + line);
    try
    {
        Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }
    catch (Exception ex) when (ex is FormatException or ArgumentException or OverflowException)
    {
        Console.WriteLine("Error: " + ex.Message);
    }
}
server.Shutdown();

void Run(string[] w)
{
    void Need(int count, string usage)
    {
        if (w.Length != count) throw new FormatException("usage: " + usage);
    }
    int I(int i) => int.Parse(w[i], CultureInfo.InvariantCulture);
    double D(int i) => double.Parse(w[i], NumberStyles.Float, CultureInfo.InvariantCulture);
    BlockPos Pos(int i) => new(I(i), I(i + 1), I(i + 2));

    if (w[0].StartsWith('/'))
    {
        Print(server.RunCommand(null, string.Join(' ', w)));
        return;
    }
    if (w.Length > 1 && w[1].StartsWith('/'))
    {
        Print(server.RunCommand(server.Player(w[0]), string.Join(' ', w.Skip(1))));
        return;
    }
    switch (w[0])
    {
        case "fill":
            Need(8, "fill X1 Y1 Z1 X2 Y2 Z2 CODE");
            server.Fill(Pos(1), Pos(4), w[7]);
            break;
        case "block":
            Need(4, "block X Y Z");
            Console.WriteLine(server.GetBlock(Pos(1)).Code);
            break;
        case "join":
            Need(5, "join NAME X Y Z");
            server.Join(w[1], D(2), D(3), D(4));
            break;
        case "mode":
            Need(3, "mode NAME survival|creative|spectator");
            if (!Enum.TryParse(w[2], true, out EnumGameMode mode) || !Enum.IsDefined(mode))
                throw new FormatException("unknown game mode " + w[2]);
            server.Player(w[1]).CurrentGameMode = mode;
            break;
        case "tp":
            Need(5, "tp NAME X Y Z");
            server.Player(w[1]).Teleport(D(2), D(3), D(4));
            break;
        case "jump":
            Need(2, "jump NAME");
            server.Jump(w[1]);
            break;
        case "tick":
            Need(2, "tick SECONDS");
            server.RunFor((long)Math.Round(D(1) * 1000));
            break;
        case "days":
            Need(2, "days N");
            server.TotalDays += D(1);
            break;
        case "claim":
            Need(6, "claim NAME X1 Z1 X2 Z2");
            server.AddClaim(w[1], I(2), I(3), I(4), I(5));
            break;
        case "leave":
            Need(2, "leave NAME");
            server.Leave(w[1]);
            break;
        case "save":
            Need(1, "save");
            server.WorldSave();
            break;
        default:
            throw new FormatException("unknown command " + w[0]);
    }
}

void Print(TextCommandResult result)
{
    foreach (var text in result.StatusMessage.TrimEnd().Split('\n')) Console.WriteLine(text.TrimEnd('\r'));
}
